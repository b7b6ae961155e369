// The provider registry that TransferManager.GetTaskEvents() returns (missing from the first commit):
// every CloudDrive2 subclass in the program, registered by its Name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CloudSearch;

namespace CloudTransfer2
{
    internal class TaskEventHub
    {
        private readonly Dictionary<string, Type> clouds = new Dictionary<string, Type>();

        public TaskEventHub()
        {
            foreach (Type type in LoadableTypes().Where(t => t.IsSubclassOf(typeof(CloudDrive2)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
            {
                var drive = (CloudDrive2)Activator.CreateInstance(type);
                if (!string.IsNullOrEmpty(drive.Name)) clouds[drive.Name] = type;
            }
        }

        // Where WPF is absent (Mono) the WPF classes don't load; the providers still do.
        private static IEnumerable<Type> LoadableTypes()
        {
            try { return typeof(CloudDrive2).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        public Dictionary<string, Type> GetCloudNames() => clouds;

        // A new provider of that name, or null when no provider has it.
        public CloudDrive2 FindDrive(string name)
        {
            return name != null && clouds.TryGetValue(name, out Type type) ? (CloudDrive2)Activator.CreateInstance(type) : null;
        }
    }
}
