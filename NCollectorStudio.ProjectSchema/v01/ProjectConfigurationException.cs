/*
 * A plain Exception subclass built from a message string alone.
 */
using System;

namespace NCollectorStudio.ProjectSchema.v01
{
    public class ProjectConfigurationException : Exception
    {
        public ProjectConfigurationException(string message) : base(message)
        {
        }
    }
}
