/*
 * A bindable row for one database: its name, its activate-button text and state, its status text,
 * and its provisioning code.
 */
using System.Diagnostics.CodeAnalysis;

namespace Dranotra.FENRAZO.AdminCenter.Domain
{
    [ExcludeFromCodeCoverage]
    public class DranotraDatabase
    {
        public string? DatabaseName { get; set; }
        public string? ButtonActivateText { get; set; }
        public bool ButtonActivateEnabled { get; set; } = true;
        public string? Status { get; set; }
        public bool IsActive { get; set; }

        public int? ProvisioningStatus { get; set; }

        /// <summary>
        /// True only for codes 1 and 3. A null code or any other value gives false.
        /// </summary>
        public bool IsInProgress => ProvisioningStatus is 1 or 3;
    }
}
