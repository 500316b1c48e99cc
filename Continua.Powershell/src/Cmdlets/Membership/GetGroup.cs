/*
 * Writes groups to the pipeline. When neither GroupName nor GroupList is given it writes all
 * groups from the service, and otherwise it writes only those resolved by
 * MembershipCommon.GetGroups, with no GroupDTO passed in. Any exception becomes a non-terminating
 * error record.
 */
using System.Linq;
using System.Management.Automation;
using Continua.Common;
using Continua.Common.Services.Contracts;
using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Powershell.Cmdlets.Membership
{
    [Cmdlet(VerbsCommon.Get, "Group")]
    public class GetGroup : ServiceCmdlet<IMembershipService>
    {
        #region Overrides

        public override string CmdletName
        {
            get
            {
                return "Get-Group";
            }
        }
        #endregion

        #region Parameter Properties

        [Parameter]
        [ValidateNotNullOrEmpty]
        public string GroupName
        {
            get;
            set;
        }

        [Parameter]
        [ValidateNotNullOrEmpty]
        public string GroupList
        {
            get;
            set;
        }

        [Parameter]
        public SwitchParameter IgnoreFailures
        {
            get
            {
                return _ignoreFailures;
            }
            set
            {
                _ignoreFailures = value;
            }
        }
        private bool _ignoreFailures;
        #endregion

        #region Methods

        protected override void ExecuteService(IMembershipService service)
        {
            try
            {
                IList<GroupDTO> groups;
                // A null check is enough here because ValidateNotNullOrEmpty rejects empty values
                // that are supplied, so null means the parameter was omitted.
                if (GroupName == null && GroupList == null)
                {
                    groups = service.GetGroups().ToList();
                }
                else
                {
                    groups = MembershipCommon.GetGroups(this, service, null, GroupName, GroupList, _ignoreFailures);
                }
                // Passing true writes each group separately instead of a single list object.
                WriteObject(groups, true);
            }
            catch (System.Exception e)
            {
                ErrorRecord err = new ErrorRecord(e, "-1", ErrorCategory.InvalidOperation, null);
                WriteError(err);
            }
        }
        #endregion
    }
}
