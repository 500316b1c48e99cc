/*
 * A project with its identity, URL slug and description, its variables, and the id of the variable
 * namespace they belong to.
 */
using System;
using System.Collections.Generic;
using Continua.DTO;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Common.Services.DataTransferObjects
{
    public class ProjectDTO : DataTransferObject
    {
        public ProjectDTO()
        {
            // Variables is set here rather than by an initializer, so the name-and-description
            // constructor gets an empty list by chaining to this one.
            Variables = new List<VariableDTO>();
        }

        public ProjectDTO(string name, string description)
            : this()
        {
            Name = name;
            Description = description;
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Slug { get; set; }
        public string Description { get; set; }
        public List<VariableDTO> Variables { get; set; }
        /// <summary>
        /// Left as Guid.Empty by both constructors, so callers must fill it before relying on it.
        /// </summary>
        public Guid VariableNamespaceId { get; set; }
        /// <summary>
        /// Unlike Variables, this list and Permissions start empty through initializers, whichever
        /// constructor runs.
        /// </summary>
        public List<string> OverridingConfigurationNames { get; set; } = new List<string>();

        /// <summary>
        /// The permissions the caller holds on this project.
        /// </summary>
        public List<PermissionDTO> Permissions { get; set; } = new List<PermissionDTO>();
    }
}
