// Replacement for the NAppUpdate updater library (not available): the shared types update tasks
// and sources use.
using System;

namespace NAppUpdate.Framework.Common
{
    /// <summary>
    /// Names a task field in an update feed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NauFieldAttribute : Attribute
    {
        public NauFieldAttribute(string alias, string description, bool isRequired)
        {
            Alias = alias;
            Description = description;
            IsRequired = isRequired;
        }

        public string Alias { get; }
        public string Description { get; }
        public bool IsRequired { get; }
    }

    public class UpdateProcessFailedException : Exception
    {
        public UpdateProcessFailedException(string message) : base(message)
        {
        }
    }

    public class UpdateProgressInfo
    {
        public string Message { get; set; }
        public int Percentage { get; set; }
    }
}
