// Stand-in for Windows' WMI (System.Management) on Linux, with only the members EDIDTool calls.
// It answers from a sysfs tree whose root is SYSFS_ROOT (/sys when unset):
//   Win32_BaseBoard              Product from class/dmi/id/board_name
//   Win32_VideoController        PNPDeviceID of each display controller under bus/pci/devices
//   WmiMonitorDescriptorMethods  one instance per class/drm/*/edid, with WmiGetMonitorRawEEdidV1Block
// A class it does not know has no instances; a property an instance lacks reads as null.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get
            {
                object value;
                // WMI instead throws a ManagementException for a property name the class does not
                // define.
                return properties.TryGetValue(propertyName, out value) ? value : null;
            }
            set { properties[propertyName] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        // The EDID file behind a WmiMonitorDescriptorMethods instance.
        internal string EdidFile;

        public object GetPropertyValue(string propertyName)
        {
            return this[propertyName];
        }

        /// <summary>
        /// Returns an empty object whatever the method name, where WMI gives an object holding that
        /// method's declared input parameters.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        // The one method known here: WmiGetMonitorRawEEdidV1Block, block BlockID of the EDID file.
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            // methodName and options are ignored here, while WMI runs the named method on the
            // instance.
            int blockID = Convert.ToInt32(inParameters["BlockID"]);
            byte[] block = new byte[128];
            Array.Copy(File.ReadAllBytes(EdidFile), blockID * 128, block, 0, 128);

            ManagementBaseObject outParameters = new ManagementBaseObject();
            outParameters["BlockContent"] = block;
            outParameters["BlockType"] = (byte) (blockID == 0 ? 1 : 255);
            return outParameters;
        }
    }

    public class ManagementClass
    {
        private readonly string className;

        // path: \\machine\namespace:ClassName
        public ManagementClass(string path)
        {
            className = path.Substring(path.LastIndexOf(':') + 1);
        }

        public ManagementObject[] GetInstances()
        {
            return Instances(className);
        }

        internal static ManagementObject[] Instances(string className)
        {
            string root = Environment.GetEnvironmentVariable("SYSFS_ROOT") ?? "/sys";
            List<ManagementObject> instances = new List<ManagementObject>();

            if (className.Equals("Win32_BaseBoard", StringComparison.OrdinalIgnoreCase))
            {
                ManagementObject board = new ManagementObject();
                string boardName = Path.Combine(root, "class/dmi/id/board_name");
                if (File.Exists(boardName))
                    board["Product"] = File.ReadAllText(boardName).Trim();
                instances.Add(board);
            }
            else if (className.Equals("Win32_VideoController", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string device in Subfolders(Path.Combine(root, "bus/pci/devices")))
                {
                    if (!Read(device, "class").StartsWith("0x03"))
                        continue;
                    ManagementObject controller = new ManagementObject();
                    controller["PNPDeviceID"] = string.Format("PCI\\VEN_{0}&DEV_{1}",
                        Read(device, "vendor").Replace("0x", "").ToUpperInvariant(),
                        Read(device, "device").Replace("0x", "").ToUpperInvariant());
                    instances.Add(controller);
                }
            }
            else if (className.Equals("WmiMonitorDescriptorMethods", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string connector in Subfolders(Path.Combine(root, "class/drm")))
                {
                    string edid = Path.Combine(connector, "edid");
                    if (!File.Exists(edid) || File.ReadAllBytes(edid).Length == 0)
                        continue;
                    ManagementObject monitor = new ManagementObject();
                    monitor["InstanceName"] = Path.GetFileName(connector);
                    monitor.EdidFile = edid;
                    instances.Add(monitor);
                }
            }

            return instances.ToArray();
        }

        private static string[] Subfolders(string folder)
        {
            if (!Directory.Exists(folder))
                return new string[0];
            string[] subfolders = Directory.GetDirectories(folder);
            Array.Sort(subfolders, StringComparer.Ordinal);
            return subfolders;
        }

        private static string Read(string folder, string file)
        {
            string path = Path.Combine(folder, file);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string className;

        // query: SELECT * FROM ClassName
        public ManagementObjectSearcher(string scope, string queryString)
        {
            // The scope is ignored and only the word after FROM is kept, so a WHERE clause filters
            // nothing here, unlike WMI, which runs the whole query in the given scope.
            string[] words = queryString.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
            className = words[Array.FindIndex(words, w => w.Equals("FROM", StringComparison.OrdinalIgnoreCase)) + 1];
        }

        public ManagementObject[] Get()
        {
            return ManagementClass.Instances(className);
        }
    }
}
