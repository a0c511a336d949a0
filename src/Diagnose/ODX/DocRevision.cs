/*
 * Describes one document revision: its label, state, date, tool and modifications, plus an ID
 * reference to the responsible team member. During ODXRoot initialization, buildRefs resolves the
 * serialized TEAM_MEMBER_REF into TeamMemberRef. The parameterized constructor sets both of them
 * directly.
 */
using System;
using System.Reflection;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    public sealed class DocRevision : IBuildReferences
    {
        #region Properties

        [XmlElement("TEAM-MEMBER-REF")]
        [System.ComponentModel.Browsable(false)]
        public IdRef TEAM_MEMBER_REF { get; set; }

        [XmlElement("REVISION-LABEL")]
        public string REVISION_LABEL { get; set; }

        public string STATE { get; set; }

        public DateTime DATE { get; set; }

        public string TOOL { get; set; }

        [XmlArrayItem("MODIFICATION")]
        public Modification[] MODIFICATIONS { get; set; }


        [XmlIgnore]
        public TeamMember TeamMemberRef { get; internal set; }

        #endregion Properties

        #region Constructors

        public DocRevision() { }

        /// <summary>
        /// tm must not be null. DATE takes the current local time, and TOOL takes the executing
        /// assembly's name and version, joined by two spaces and a "v".
        /// </summary>
        public DocRevision(string revLabel, TeamMember tm, string state)
        {
            REVISION_LABEL = revLabel;
            TeamMemberRef = tm;
            TEAM_MEMBER_REF = new IdRef(tm.ID);
            STATE = state;
            DATE = DateTime.Now;
            var assy = Assembly.GetExecutingAssembly().GetName();
            TOOL = $"{assy.Name}  v{assy.Version}";
        }

        #endregion Constructors

        public void buildRefs(ODXRoot odx)
        {
            TeamMemberRef = odx.getValue<TeamMember>(TEAM_MEMBER_REF);
            // A missing TEAM_MEMBER_REF is allowed and leaves TeamMemberRef null. Only a reference
            // that is present but cannot be resolved is reported, and it is reported as an error.
            if (TeamMemberRef == null && TEAM_MEMBER_REF != null)
                odx.onFailedRefMessage(this, TEAM_MEMBER_REF, bravelia.Helpers.MessageType.Error);
        }

        public override string ToString()
        {
            return REVISION_LABEL;
        }

    }
}
