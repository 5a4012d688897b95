// Stand-in for the Windows Installer API (Microsoft.Deployment.WindowsInstaller), which calls
// msi.dll and so runs only inside Windows Installer. It holds what InstallerSupport.dll calls,
// and a Session that the host program (stubs/MsiHost) builds from properties and feature states.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Microsoft.Deployment.WindowsInstaller
{
    /// <summary>
    /// Marks a method that Windows Installer may call as a custom action.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public enum ActionResult
    {
        Success
    }

    public enum InstallMessage
    {
        Error,
        Warning,
        Info
    }

    public enum InstallState
    {
        Unknown,
        Default,
        Local
    }

    /// <summary>
    /// A record of fields; field 0 is the format template, in which [n] stands for field n.
    /// </summary>
    public sealed class Record : IDisposable
    {
        private readonly object[] fields;

        public Record(int fieldCount)
        {
            fields = new object[fieldCount + 1];
        }

        public object this[int field]
        {
            get { return fields[field]; }
            set { fields[field] = value; }
        }

        public override string ToString()
        {
            return Regex.Replace(Convert.ToString(fields[0]), @"\[(\d+)\]", m =>
            {
                int field = int.Parse(m.Groups[1].Value);
                return field < fields.Length ? Convert.ToString(fields[field]) : string.Empty;
            });
        }

        public void Dispose()
        {
        }
    }

    public sealed class FeatureInfo
    {
        public FeatureInfo(InstallState requestState, InstallState currentState)
        {
            RequestState = requestState;
            CurrentState = currentState;
        }

        public InstallState RequestState { get; private set; }
        public InstallState CurrentState { get; private set; }
    }

    public sealed class FeatureInfoCollection
    {
        private readonly IDictionary<string, FeatureInfo> features;

        public FeatureInfoCollection(IDictionary<string, FeatureInfo> features)
        {
            this.features = features;
        }

        public bool Contains(string feature)
        {
            return features.ContainsKey(feature);
        }

        public FeatureInfo this[string feature]
        {
            get { return features[feature]; }
        }
    }

    /// <summary>
    /// The running installation: its properties (an unset one reads ""), its features and its log.
    /// </summary>
    public sealed class Session
    {
        public Session(IDictionary<string, string> properties, IDictionary<string, FeatureInfo> features)
        {
            Properties = new SortedDictionary<string, string>(properties);
            Features = new FeatureInfoCollection(features);
            LogLines = new List<string>();
        }

        public SortedDictionary<string, string> Properties { get; private set; }
        public FeatureInfoCollection Features { get; private set; }
        public List<string> LogLines { get; private set; }

        public string this[string property]
        {
            get
            {
                string value;
                return Properties.TryGetValue(property, out value) ? value : string.Empty;
            }
            set { Properties[property] = value ?? string.Empty; }
        }

        public void Message(InstallMessage messageType, Record record)
        {
            LogLines.Add(messageType + ": " + record);
        }
    }
}
