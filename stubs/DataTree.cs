/*
 * Stand-in for the outside framework's data tree (PritaRel.Config), which no registry serves. A
 * board description is a plain text file with one variable per line; a DataTreeRoot built from it
 * holds the devices (DataTreeArray), their arrays and their variables (DataTreeVar), reached by
 * dotted paths such as "FPGA.GlobalControl.GbTDMEn". Config files use the same line form.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PritaRel.Config
{
    /// <summary>
    /// One line of a board description: "Device.Array.Variable default [ro] [label|label...]".
    /// "UserSet.Name address" lines declare the user-set commands instead.
    /// </summary>
    public class BoardDescription
    {
        public const string FileName = "BoardDescription.txt";
        static BoardDescription m_default;

        public List<string[]> Variables = new List<string[]>();
        public List<string[]> UserSets = new List<string[]>();

        /// <summary>The description shipped beside the program.</summary>
        public static BoardDescription Default
        {
            get { return m_default ?? (m_default = Load(Path.Combine(AppContext.BaseDirectory, FileName))); }
        }

        public static BoardDescription Load(string x_file)
        {
            BoardDescription l_desc = new BoardDescription();
            foreach (string[] l_fields in ReadLines(x_file))
            {
                if (l_fields[0].StartsWith("UserSet."))
                    l_desc.UserSets.Add(l_fields);
                else
                    l_desc.Variables.Add(l_fields);
            }
            return l_desc;
        }

        /// <summary>Splits the lines of a plain text file into fields, skipping blanks and '#' comments.</summary>
        public static IEnumerable<string[]> ReadLines(string x_file)
        {
            foreach (string l_line in File.ReadAllLines(x_file))
            {
                string l_text = l_line.Trim();
                if (l_text.Length == 0 || l_text.StartsWith("#"))
                    continue;
                yield return l_text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }

    public abstract class DataTreeItem
    {
        public string Name { get; protected set; }
        /// <summary>Dotted path from the root, e.g. "FPGA.GlobalControl".</summary>
        public string TreeName { get; protected set; }
        public DataTreeRoot Root { get; protected set; }
    }

    public class DataTreeVar : DataTreeItem
    {
        public ushort Value;
        public readonly ushort Default;
        /// <summary>Status values read back from the board rather than sent to it.</summary>
        public readonly bool ReadOnly;
        public readonly string[] Labels;

        public DataTreeVar(DataTreeRoot x_root, string x_treeName, string[] x_fields)
        {
            Root = x_root;
            TreeName = x_treeName;
            Name = x_treeName.Substring(x_treeName.LastIndexOf('.') + 1);
            Default = Value = ParseNumber(x_fields[1]);
            ReadOnly = x_fields.Skip(2).Contains("ro");
            Labels = x_fields.Skip(2).Where(f => f != "ro").SelectMany(f => f.Split('|')).ToArray();
        }

        /// <summary>Takes a bool, a number, a number in text or one of the variable's labels.</summary>
        public void Set(object x_value)
        {
            if (x_value is bool)
                Value = (ushort)((bool)x_value ? 1 : 0);
            else if (x_value is string && Array.IndexOf(Labels, (string)x_value) >= 0)
                Value = (ushort)Array.IndexOf(Labels, (string)x_value);
            else if (x_value is string)
                Value = ParseNumber((string)x_value);
            else
                Value = Convert.ToUInt16(x_value);
        }

        public static ushort ParseNumber(string x_text)
        {
            return x_text.StartsWith("0x") ? Convert.ToUInt16(x_text.Substring(2), 16) : Convert.ToUInt16(x_text);
        }
    }

    public class DataTreeArray : DataTreeItem, IEnumerable<DataTreeItem>
    {
        readonly List<DataTreeItem> m_children = new List<DataTreeItem>();

        public DataTreeArray(DataTreeRoot x_root, string x_treeName)
        {
            Root = x_root;
            TreeName = x_treeName;
            Name = x_treeName.Substring(x_treeName.LastIndexOf('.') + 1);
        }

        /// <summary>The child array at the next level of the path, created on first use.</summary>
        internal DataTreeArray GetArray(string x_name)
        {
            DataTreeArray l_array = m_children.OfType<DataTreeArray>().FirstOrDefault(a => a.Name == x_name);
            if (l_array == null)
                m_children.Add(l_array = new DataTreeArray(Root, TreeName + "." + x_name));
            return l_array;
        }

        internal void Add(DataTreeItem x_item)
        {
            m_children.Add(x_item);
        }

        /// <summary>All variables below this array, depth first.</summary>
        public IEnumerable<DataTreeVar> Variables
        {
            get { return m_children.SelectMany(c => c is DataTreeArray ? ((DataTreeArray)c).Variables : new[] { (DataTreeVar)c }); }
        }

        /// <summary>Copies the values of the variables that have the same path below both arrays.</summary>
        public void CopyFrom(DataTreeArray x_source)
        {
            Dictionary<string, DataTreeVar> l_source = x_source.Variables.ToDictionary(v => v.TreeName);
            foreach (DataTreeVar l_var in Variables)
                if (l_source.ContainsKey(l_var.TreeName))
                    l_var.Value = l_source[l_var.TreeName].Value;
        }

        public IEnumerator<DataTreeItem> GetEnumerator() { return m_children.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class DataTreeRoot
    {
        public BoardDescription Desc { get; }
        public List<DataTreeArray> Devices { get; } = new List<DataTreeArray>();

        public DataTreeRoot(BoardDescription x_desc)
        {
            Desc = x_desc;
            foreach (string[] l_fields in x_desc.Variables)
            {
                string[] l_names = l_fields[0].Split('.');
                DataTreeArray l_array = Devices.FirstOrDefault(d => d.Name == l_names[0]);
                if (l_array == null)
                    Devices.Add(l_array = new DataTreeArray(this, l_names[0]));
                for (int i = 1; i < l_names.Length - 1; i++)
                    l_array = l_array.GetArray(l_names[i]);
                l_array.Add(new DataTreeVar(this, l_fields[0], l_fields));
            }
        }

        public DataTreeVar Find(string x_path)
        {
            DataTreeVar l_var = Devices.SelectMany(d => d.Variables).FirstOrDefault(v => v.TreeName == x_path);
            if (l_var == null)
                throw new ArgumentException(string.Format("Unknown variable '{0}'", x_path));
            return l_var;
        }

        /// <summary>Every variable back to its description default.</summary>
        public void Reset()
        {
            foreach (DataTreeVar l_var in Devices.SelectMany(d => d.Variables))
                l_var.Value = l_var.Default;
        }

        /// <summary>Loads a config file: "Device.Array.Variable value" per line, over the defaults.</summary>
        public void Load(string x_file)
        {
            if (!File.Exists(x_file))
                throw new FileNotFoundException(string.Format("Config file not found ({0})", x_file));
            Reset();
            foreach (string[] l_fields in BoardDescription.ReadLines(x_file))
                Find(l_fields[0]).Set(l_fields[1]);
        }
    }

    /// <summary>The user-set commands of the shipped board description.</summary>
    public static class DeviceIndexList
    {
        public class UserSetCommand
        {
            public string Name;
            public ushort Address;
        }

        public class UserSetCommandList
        {
            public List<UserSetCommand> Devices = new List<UserSetCommand>();
        }

        static UserSetCommandList m_userSetList;

        public static UserSetCommandList UserSetList
        {
            get
            {
                if (m_userSetList == null)
                {
                    m_userSetList = new UserSetCommandList();
                    foreach (string[] l_fields in BoardDescription.Default.UserSets)
                        m_userSetList.Devices.Add(new UserSetCommand { Name = l_fields[0].Substring("UserSet.".Length), Address = DataTreeVar.ParseNumber(l_fields[1]) });
                }
                return m_userSetList;
            }
        }
    }

    public class BoardLibSettings
    {
        public class ConfigurationSettings
        {
            public bool DefaultConfigExtXML;
            public int DefaultSelDevices;
        }

        public ConfigurationSettings Configuration = new ConfigurationSettings();
    }
}
