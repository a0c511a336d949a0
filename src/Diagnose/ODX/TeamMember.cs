/*
 * Named ODX object holding a team member's contact and department data. DocRevision refers to it
 * by ID, and ODXRoot.addModification gives a new member an id before adding it to a company.
 */
using System.ComponentModel;

namespace bravelia.Diagnose.ODX
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class TeamMember : NamedId
    {
        #region Properties

        public string ADDRESS { get; set; }

        /// <summary>
        /// ZIP code of the address.
        /// </summary>
        public string ZIP { get; set; }

        public string CITY { get; set; }

        public string DEPARTMENT { get; set; }

        public string PHONE { get; set; }

        public string FAX { get; set; }

        public string EMAIL { get; set; }

        #endregion Properties

        #region Constructors

        public TeamMember() { }

        #endregion Constructors
    }
}
