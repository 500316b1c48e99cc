using System;

namespace Continua.DTO
{
    /// <summary>
    /// Base of every DTO. Its concrete subclasses in this assembly are the known types of the XML
    /// export and import.
    /// </summary>
    public abstract class DataTransferObject : ICloneable
    {
        public virtual object Clone()
        {
            return MemberwiseClone();
        }
    }
}
