// Stand-in for the Windows Task Scheduler wrapper (Microsoft.Win32.TaskScheduler) on Linux, with only
// the members EDIDTool calls. A registered task is the file %windir%\System32\Tasks\<name>, holding
// the task as plain text lines; nothing runs it at logon here: its command line is run by hand.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskRunLevel
    {
        LUA,
        Highest
    }

    public class TaskService : IDisposable
    {
        public TaskFolder RootFolder { get; } = new TaskFolder();

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        /// <summary>
        /// Does nothing here, while the library's TaskService releases its connection to the Task
        /// Scheduler service.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class TaskFolder
    {
        private static string TaskFile(string name)
        {
            return Environment.GetEnvironmentVariable("windir") + "\\System32\\Tasks\\" + name;
        }

        /// <summary>
        /// Writes plain text lines and returns nothing, where the library registers the task with
        /// the Task Scheduler service and returns the registered Task.
        /// </summary>
        public void RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            List<string> lines = new List<string>();
            lines.Add("Description: " + definition.RegistrationInfo.Description);
            foreach (LogonTrigger trigger in definition.Triggers)
                lines.Add("Trigger: logon, delay " + trigger.Delay);
            lines.Add("RunLevel: " + definition.Principal.RunLevel);
            foreach (ExecAction action in definition.Actions)
            {
                lines.Add("Command: " + action.Path + " " + action.Arguments);
                lines.Add("WorkingDirectory: " + action.WorkingDirectory);
            }
            File.WriteAllLines(TaskFile(path), lines);
        }

        public void DeleteTask(string name, bool exceptionOnNotExists)
        {
            if (File.Exists(TaskFile(name)))
                File.Delete(TaskFile(name));
            else if (exceptionOnNotExists)
                throw new FileNotFoundException("The task does not exist.", name);
        }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public List<LogonTrigger> Triggers { get; } = new List<LogonTrigger>();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
    }

    public class LogonTrigger
    {
        public TimeSpan Delay { get; set; }
    }

    public class ExecAction
    {
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }
}
