/*
 * Models a base variant layer, which adds protocol collection to the inherited shared-data
 * handling. initialize registers the variant by short name in the root's base-variant table.
 * buildRefs first runs the inherited parent resolution, then walks the parent references again. It
 * keeps protocol references in Protocols and merges functional groups into this layer's lists.
 * Both lookups go through the root, so the referenced objects must already be registered there.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    public sealed class BaseVariant : EcuVariant, IBuildReferences
    {
        public BaseVariant() { }

        #region Properties

        /// <summary>
        /// Overridden only to attach these attributes, which keep the parent out of XML and hidden
        /// in property browsers; the value is the inherited one.
        /// </summary>
        [XmlIgnore, Browsable(false)]
        public override BaseVariant Parent => base.Parent;

        [XmlIgnore, ReadOnly(true)]
        public List<Protocol> Protocols { get; set; }

        #endregion Properties

        #region Methods

        public override void initialize(ODXRoot odx)
        {
            base.initialize(odx);
            odx.mBaseVariantSNDict.Add(SHORT_NAME, this);
        }

        public override void buildRefs(ODXRoot odx)
        {
            base.buildRefs(odx);

            // A new list is made on every call, so protocols are not doubled when references are
            // rebuilt.
            Protocols = new List<Protocol>();
            if (PARENT_REFS != null)
            {
                foreach (var @ref in PARENT_REFS)
                {
                    switch (@ref)
                    {
                        case ProtocolRef pr:
                            var protocol = odx.getValue<Protocol>(pr);
                            if (protocol != null)
                            {
                                Protocols.Add(protocol);
                            }
                            else
                            {
                                odx.onFailedRefMessage(this, pr);
                            }
                            continue;
                        case FunctionalGroupRef fgr:
                            var fg = odx.getValue<FunctionalGroup>(fgr);
                            if (fg != null)
                            {
                                // The inherited Add copies the group's functions, requests,
                                // responses, services and dictionary into this variant.
                                Add(fg);
                            }
                            else
                            {
                                odx.onFailedRefMessage(this, fgr);
                            }
                            if (fg?.PARENT_REFS == null)
                            {
                                break;
                            }
                            // The group's own parent references are taken as protocols and written
                            // into the root's protocol table under their ID_REF, replacing any
                            // entry with that key; unresolved ones are skipped without a message.
                            foreach (var ppr0 in fg.PARENT_REFS)
                            {
                                Protocol pr0 = fg.Odx.getValue<Protocol>(ppr0);
                                if (pr0 != null)
                                {
                                    odx.mProtocolSNDict[ppr0.ID_REF] = pr0;
                                    Protocols.Add(pr0);
                                }
                            }
                            break;
                    }
                }
            }
        }

        #endregion Methods

    } // end-class
} // end-namespace
