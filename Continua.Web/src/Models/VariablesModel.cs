using System.Collections.Generic;
using System.Linq;

namespace Continua.Web.Models
{
    /// <summary>
    /// One titled list of variables on a page.
    /// </summary>
    public class VariablesModel
    {
        public VariablesModel(string title, bool isReadOnly, IEnumerable<VariableModel> variables)
        {
            Title = title;
            IsReadOnly = isReadOnly;
            Variables = variables.ToList();
        }

        public string Title { get; private set; }
        public bool IsReadOnly { get; private set; }
        public List<VariableModel> Variables { get; private set; }
    }
}
