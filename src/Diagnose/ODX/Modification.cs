/*
 * One change entry of a document revision, holding what changed and why. ODXRoot.addModification
 * appends it to the MODIFICATIONS array of a DocRevision.
 */
using System.ComponentModel;
using System.Drawing.Design;

namespace bravelia.Diagnose.ODX
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class Modification
    {
        #region Properties

        /// <summary>
        /// CHANGE and REASON both get a multiline text editor when shown in a property grid.
        /// </summary>
        [Editor(typeof(System.ComponentModel.Design.MultilineStringEditor), typeof(UITypeEditor))]
        public string CHANGE { get; set; }

        [Editor(typeof(System.ComponentModel.Design.MultilineStringEditor), typeof(UITypeEditor))]
        public string REASON { get; set; }

        #endregion Properties

        #region Constructors

        public Modification() { }

        public Modification(string change, string reason)
        {
            CHANGE = change;
            REASON = reason;
        }

        #endregion Constructors
    }
}
