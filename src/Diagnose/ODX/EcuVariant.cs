/*
 * Extends shared data with inheritance from a base variant and with variant patterns. initialize
 * copies the XML patterns into EcuVariantPatterns. buildRefs finds BaseVariantRef entries among
 * the parent references, takes the resolved base variant as Parent and appends its merged content.
 * It then drops the services named as not inherited. getSupportedProtocols reads the protocols of
 * this layer if it is a base variant, otherwise those of Parent.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    public class EcuVariant : EcuSharedData, IBuildReferences
    {
        #region Members

        [XmlIgnore]
        public readonly List<EcuVariantPatternContainer> EcuVariantPatterns = new List<EcuVariantPatternContainer>();

        #endregion Members

        #region Propeties

        [XmlArray("PARENT-REFS"), XmlArrayItem("PARENT-REF"), Browsable(false)]
        public List<IdRef> PARENT_REFS { get; set; }

        [XmlArray("ECU-VARIANT-PATTERNS"), XmlArrayItem("ECU-VARIANT-PATTERN"), Browsable(false)]
        public List<EcuVariantPatternContainer> ECU_VARIANT_PATTERNS { get; set; }

        [XmlIgnore]
        public virtual BaseVariant Parent { get; private set; }

        #endregion Propeties

        #region Methods

        public override void initialize(ODXRoot odx)
        {
            base.initialize(odx);
            if (ECU_VARIANT_PATTERNS != null)
            {
                EcuVariantPatterns.AddRange(ECU_VARIANT_PATTERNS);
            }
        }

        /// <summary>
        /// Only BaseVariantRef entries are handled here; other kinds of parent reference fall
        /// through and are left to subclasses such as BaseVariant. With several base variant
        /// references, Parent ends as the last one resolved, and the content of each is appended.
        /// </summary>
        public virtual void buildRefs(ODXRoot odx)
        {
            if (PARENT_REFS != null)
            {
                foreach (var @ref in PARENT_REFS)
                {
                    switch (@ref)
                    {
                        case BaseVariantRef bvr:
                            // An unresolved base variant is skipped and leaves Parent as it was.
                            var parent = odx.getValue<BaseVariant>(bvr);
                            if (parent == null)
                            {
                                break;
                            }
                            Parent = parent;
                            // The parent's lists are copied as they stand now, so anything the
                            // parent gains later, for example from its own buildRefs, is not
                            // carried over.
                            DiagServices.AddRange(Parent.DiagServices);
                            FunctClasses.AddRange(Parent.FunctClasses);
                            ComparamRefs.AddRange(Parent.ComparamRefs);
                            Requests.AddRange(Parent.Requests);
                            PosResponses.AddRange(Parent.PosResponses);
                            NegResponses.AddRange(Parent.NegResponses);
                            StateCharts.AddRange(Parent.StateCharts);
                            DiagDataDictionarySpec.Add(Parent.DiagDataDictionarySpec);
                            if (bvr.NOT_INHERITED_DIAG_COMMS != null)
                            {
                                foreach (var i in bvr.NOT_INHERITED_DIAG_COMMS)
                                {
                                    // The lookup uses the root's service table filled by
                                    // DiagService.initialize, so services must be initialized
                                    // before this runs. List.Remove drops only the first matching
                                    // entry.
                                    if (odx.mDiagCommSNDict.TryGetValue(i.DIAG_COMM_SNREF.SHORT_NAME, out DiagService dc))
                                    {
                                        DiagServices.Remove(dc);
                                    }
                                }
                            }
                            break;
                    }
                }
            }
        }

        public Protocol[] getSupportedProtocols()
        {
            // Null when this is not a base variant and no parent was resolved; otherwise the
            // result is a new array copied from the list.
            var baseVariant = this is BaseVariant ? (BaseVariant)this : Parent;
            return baseVariant?.Protocols.ToArray();
        }

        #endregion Methods

    } // end-class
} // end-namespace
