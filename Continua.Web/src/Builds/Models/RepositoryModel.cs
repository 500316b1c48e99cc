using System;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// A repository as the repositories page lists it, with what the user may do with it.
    /// </summary>
    public class RepositoryModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string PlugInName { get; set; }
        public string Scope { get; set; }
        public Guid? ConfigurationId { get; set; }
        public string ConfigurationName { get; set; }
        public bool CanEdit { get; set; }
        public bool CanCheck { get; set; }
    }
}
