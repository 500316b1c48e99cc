/*
 * An id-and-name pair, used by IVariablesService to name a variable namespace; unlike EntityDTO it
 * keeps reference equality.
 */
using System;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    public class NamedEntityDTO : DataTransferObject
    {
        public NamedEntityDTO()
        {
        }

        public NamedEntityDTO(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
