/*
 * Holds a deserialized ODX document and ties its object tree together. initialize uses reflection
 * to walk every public property whose name is all uppercase, three times: once calling
 * IId.initialize, then buildRefs, then initData. Parser messages are counted and collected along
 * the way. ID references are resolved through a per-document id dictionary, and a reference with a
 * DOCREF is answered by another ODXRoot that is loaded on first use. Other methods assign and
 * rename ids, record revisions, and search base and ECU variants for DTCs, negative response texts
 * and diagnostic services.
 */
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using bravelia.ASAP2.Properties;

namespace bravelia.Diagnose.ODX
{

    /// <summary>
    /// XmlInclude makes each listed type known to XmlSerializer, so instances of these types can be
    /// read and written where a property is declared with a base type.
    /// </summary>
    [XmlRoot("ODX")]
    [XmlInclude(typeof(ParCodedConst))]
    [XmlInclude(typeof(ParPhysConst))]
    [XmlInclude(typeof(ParDynamic))]
    [XmlInclude(typeof(ParSystem))]
    [XmlInclude(typeof(ParLength))]
    [XmlInclude(typeof(ParValue))]
    [XmlInclude(typeof(ParMatchRequestParam))]
    [XmlInclude(typeof(ParNrcConst))]
    [XmlInclude(typeof(ParReserved))]
    [XmlInclude(typeof(ParTableKey))]
    [XmlInclude(typeof(ParTableStruct))]
    [XmlInclude(typeof(DiagCodedTypeStd))]
    [XmlInclude(typeof(DiagCodedTypeMinMax))]
    [XmlInclude(typeof(DiagCodedTypeLL))]
    [XmlInclude(typeof(DiagCodedTypePL))]
    [XmlInclude(typeof(ProtocolRef))]
    [XmlInclude(typeof(FunctionalGroupRef))]
    [XmlInclude(typeof(EcuSharedDataRef))]
    [XmlInclude(typeof(BaseVariantRef))]
    [XmlInclude(typeof(InfoComponentOEM))]
    [XmlInclude(typeof(MemberLogicalLink))]
    [XmlInclude(typeof(GatewayLogicalLink))]
    [XmlInclude(typeof(FlashDataExtern))]
    [XmlInclude(typeof(FlashDataIntern))]
    [XmlInclude(typeof(Filter))]
    [XmlInclude(typeof(PhysSegmentAddr))]
    [XmlInclude(typeof(PhysSegmentSize))]
    public sealed class ODXRoot
    {
        #region Fields

        private const string ODX_ROOT = "ODX Root";

        /// <summary>
        /// Public delegate field, not an event. onParserMessage invokes it only after the message
        /// has been counted and stored in ParserEvents.
        /// </summary>
        [XmlIgnore]
        public EventHandler<ParserEventArgs> ParserMessage;

        /// <summary>
        /// Holds the ids of this document only. A lookup whose IdRef carries a DOCREF is answered
        /// by the other root's dictionary instead.
        /// </summary>
        private readonly IdDict mIdDict = new IdDict();

        internal readonly IDictionary<string, Protocol> mProtocolSNDict = new Dictionary<string, Protocol>();
        internal readonly IDictionary<string, Session> mSessionSNDict = new Dictionary<string, Session>();
        internal readonly IDictionary<string, BaseVariant> mBaseVariantSNDict = new Dictionary<string, BaseVariant>();
        internal readonly IDictionary<string, DiagService> mDiagCommSNDict = new Dictionary<string, DiagService>();
        internal readonly IDictionary<string, ParBase> mParamSNDict = new Dictionary<string, ParBase>();

        /// <summary>
        /// The per-node action that Walk applies. initializeImpl, buildRefsImpl and initDataImpl
        /// all match this signature.
        /// </summary>
        private delegate void WalkTree(object odxChild, ODXRoot odx);

        #endregion Fields

        #region Properties

        /// <summary>
        /// Errors during parsing
        /// </summary>
        [XmlIgnore]
        public int CountErrors { get; private set; }

        /// <summary>
        /// Warning during parsing
        /// </summary>
        [XmlIgnore]
        public int CountWarnings { get; private set; }

        [XmlIgnore]
        [Browsable(false)]
        public string SourceFile { get; internal set; }

        [XmlAttribute("MODEL-VERSION")]
        public string MODEL_VERSION { get; set; }

        /// <summary>
        /// Parser events
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public List<ParserEventArgs> ParserEvents { get; private set; } = new List<ParserEventArgs>();

        [XmlElement("DIAG-LAYER-CONTAINER")]
        public DiagLayerContainer DIAG_LAYER_CONTAINER { get; set; }

        [XmlElement("VEHICLE-INFO-SPEC")]
        public VehicleInfoSpec VEHICLE_INFO_SPEC { get; set; }

        public Flash FLASH { get; set; }

        [XmlElement("COMPARAM-SPEC")]
        public ComParamSpec COMPARAM_SPEC { get; set; }

        [XmlElement("COMPARAM-SUBSET")]
        public ComParamSubset COMPARAM_SUBSET { get; set; }

        /// <summary>
        /// Documents already loaded, keyed by DOCREF. getDocRef adds each document here once it
        /// initializes successfully.
        /// </summary>
        [XmlIgnore]
        public IDictionary<string, ODXRoot> ExternalReferences { get; internal set; }

        /// <summary>
        /// Documents that can be loaded on demand. getDocRef removes an entry after its first load
        /// attempt, whether that attempt succeeded or not, so a failing document is not retried.
        /// </summary>
        [XmlIgnore]
        internal IDictionary<string, ODXRoot> AvailableReferences { get; set; }

        /// <summary>
        /// Returns the container's first protocol. If the container has none, it returns the first
        /// protocol of the first base variant that has any. It returns null when neither exists or
        /// when the container is missing.
        /// </summary>
        public Protocol PhysicalProtocol
        {
            get
            {
                var dlc = DIAG_LAYER_CONTAINER;
                if (dlc?.PROTOCOLS?.Count > 0)
                    return dlc.PROTOCOLS[0];

                if (dlc?.BASE_VARIANTS != null)
                {
                    foreach (var baseVariant in dlc.BASE_VARIANTS)
                        if (baseVariant.Protocols?.Count > 0)
                            return baseVariant.Protocols[0];
                }
                return null;
            }
        }

        #endregion Properties

        #region Constructor

        public ODXRoot() { }


        #endregion Constructor

        #region Methods

        /// <summary>
        /// Only Warning and Error increment a counter. Every message, including Information, is
        /// added to ParserEvents before subscribers are notified.
        /// </summary>
        internal void onParserMessage(ParserEventArgs e)
        {
            switch (e.Type)
            {
                case MessageType.Warning:
                    ++CountWarnings;
                    break;
                case MessageType.Error:
                    ++CountErrors;
                    break;
            }
            ParserEvents.Add(e);
            ParserMessage?.Invoke(this, e);
        }

        /// <summary>
        /// A null reference or an empty ID_REF produces the invalid-reference text. Otherwise the
        /// failed-reference text names the missing id. The default level is Error.
        /// </summary>
        internal void onFailedRefMessage(object odxObject, IdRef reference, MessageType level = MessageType.Error)
        {
            if (reference == null || string.IsNullOrEmpty(reference.ID_REF))
                onParserMessage(new ParserEventArgs(odxObject, level, string.Format(Resources.strODXInvalidReference)));
            else
                onParserMessage(new ParserEventArgs(odxObject, level, string.Format(Resources.strODXFailedReference, reference.ID_REF)));
        }

        /// <summary>
        /// Uses the same split as the IdRef overload, but keyed on SHORT_NAME.
        /// </summary>
        internal void onFailedRefMessage(object odxObject, SnRef reference, MessageType level = MessageType.Error)
        {
            if (reference == null || string.IsNullOrEmpty(reference.SHORT_NAME))
                onParserMessage(new ParserEventArgs(odxObject, level, string.Format(Resources.strODXInvalidReference)));
            else
                onParserMessage(new ParserEventArgs(odxObject, level, string.Format(Resources.strODXFailedReference, reference.SHORT_NAME)));
        }

        /// <summary>
        /// Builds an id from an underscore plus the low 32 bits of the current tick count in
        /// decimal, such as _1234567890. It repeats until the tick counter yields a value not yet
        /// in mIdDict, then registers the object under that free key.
        /// </summary>
        public void buildNewId(IId idInstance)
        {
            string id = "_" + ((uint)DateTime.Now.Ticks).ToString();
            while (mIdDict.ContainsKey(id))
                id = "_" + ((uint)DateTime.Now.Ticks).ToString();

            idInstance.ID = id;
            mIdDict[id] = idInstance;
        }

        /// <summary>
        /// Searches the object tree by reflection rather than mIdDict, so it also finds objects
        /// whose ID was never entered in the dictionary.
        /// </summary>
        public IId findId(string id)
        {
            return findId(id, this);
        }

        /// <summary>
        /// When checkDocRef is true and DOCREF is set, the lookup moves to that document and runs
        /// there with checkDocRef false, so the same DOCREF is not followed a second time. A
        /// document that cannot be loaded gives null. Without a DOCREF, the local dictionary
        /// answers, returning null for an unknown id or for an object of a different type.
        /// </summary>
        internal T getValue<T>(IdRef idRef, bool checkDocRef = true) where T : class, IId
        {
            if (idRef == null)
                return null;

            if (checkDocRef && !string.IsNullOrEmpty(idRef.DOCREF))
            {
                ODXRoot odxFile;
                if (getDocRef(idRef.DOCREF, out odxFile))
                    return odxFile.getValue<T>(idRef, false);
            }
            else
                return mIdDict.getValue<T>(idRef);

            return null;
        }

        /// <summary>
        /// Overwrites any object already stored under the key.
        /// </summary>
        internal void setValue(string key, IId value)
        {
            mIdDict[key] = value;
        }

        /// <summary>
        /// Throws when the new id is already taken, which includes passing the object's current id.
        /// The dictionary entry is moved first. Then every IdRef in this tree that pointed at the
        /// old id is rewritten; IdRefs held by other loaded documents are not visited.
        /// </summary>
        public void changeId(IId odxObjectToChangeId, string newIdRefValue)
        {
            if (mIdDict.ContainsKey(newIdRefValue))
                throw new ApplicationException("Id " + newIdRefValue + " is already existing, a different id value is required!");

            string oldIdRefValue = odxObjectToChangeId.ID;
            mIdDict.Remove(oldIdRefValue);
            odxObjectToChangeId.ID = newIdRefValue;
            mIdDict.Add(newIdRefValue, odxObjectToChangeId);

            updateIdRef(oldIdRefValue, newIdRefValue, this);
        }

        /// <summary>
        /// A property belongs to the ODX tree when its type is not primitive, enum or string and
        /// its name is all uppercase, such as DOC_REVISIONS. Mixed-case properties, such as the
        /// resolved TeamMemberRef or Caption, are skipped. As a result, the walks follow the
        /// serialized structure and not resolved links.
        /// </summary>
        private static bool isODXProperty(PropertyInfo pi)
        {
            return !pi.PropertyType.IsPrimitive
                && !pi.PropertyType.IsEnum
                && pi.PropertyType != typeof(string)
                && pi.Name == pi.Name.ToUpper();
        }

        /// <summary>
        /// Searches depth-first in property order and returns the first object deriving from Id
        /// whose ID matches. It returns null when nothing matches.
        /// </summary>
        private static IId findId(string id, object parent)
        {
            if (parent is Id && ((Id)parent).ID == id)
                return (IId)parent;
            IId result;
            foreach (var pi in parent.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                if (isODXProperty(pi))
                {
                    if (pi.PropertyType.GetInterface("IEnumerable") == null)
                    {
                        var value = pi.GetValue(parent, null);
                        if (value != null && (result = findId(id, value)) != null)
                            return result;
                    }
                    else if (pi.GetValue(parent, null) is System.Collections.Generic.IEnumerable<object> odxObject)
                    {
                        foreach (var pti in odxObject)
                            if (pti != null && (result = findId(id, pti)) != null)
                                return result;
                    }
                }
            return null;
        }

        /// <summary>
        /// Visits the same properties as findId but does not stop at the first match. It sets
        /// ID_REF on every IdRef equal to the old value and leaves DOCREF unchanged.
        /// </summary>
        private void updateIdRef(string oldIdRefValue, string newIdRefValue, object parent)
        {
            if (parent is IdRef && ((IdRef)parent).ID_REF == oldIdRefValue)
                ((IdRef)parent).ID_REF = newIdRefValue;

            foreach (var pi in parent.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                if (isODXProperty(pi))
                {
                    if (pi.PropertyType.GetInterface("IEnumerable") == null)
                    {
                        var value = pi.GetValue(parent, null);
                        if (value != null)
                            updateIdRef(oldIdRefValue, newIdRefValue, value);
                    }
                    else if (pi.GetValue(parent, null) is System.Collections.Generic.IEnumerable<object> odxObject)
                    {
                        foreach (var pti in odxObject)
                            if (pti != null)
                                updateIdRef(oldIdRefValue, newIdRefValue, pti);
                    }
                }
        }

        private bool getDocRef(string docRef, out ODXRoot odxfile)
        {
            // A document already in ExternalReferences is returned directly. Otherwise an
            // available document is initialized, which runs its own three walks and may load
            // further documents, and is then cached. Both dictionaries must be set before the
            // first DOCREF lookup.
            if (!ExternalReferences.TryGetValue(docRef, out odxfile) && AvailableReferences.TryGetValue(docRef, out odxfile))
            {
                try
                {
                    // Any exception during initialization leaves the result null. The finally
                    // block drops the entry from AvailableReferences in both the success and the
                    // failure case.
                    odxfile.initialize();
                    ExternalReferences[docRef] = odxfile;
                }
                catch { odxfile = null; }
                finally { AvailableReferences.Remove(docRef); }
            }
            // Also false when the DOCREF is in neither dictionary, because TryGetValue then leaves
            // the out value null.
            return odxfile != null;
        }

        private void initializeImpl(object odxChild, ODXRoot odx)
        {
            (odxChild as IId)?.initialize(odx);
        }

        private void buildRefsImpl(object odxChild, ODXRoot odx)
        {
            (odxChild as IBuildReferences)?.buildRefs(odx);
        }

        private void initDataImpl(object odxChild, ODXRoot odx)
        {
            (odxChild as IInitData)?.initData(odx);
        }

        /// <summary>
        /// Applies walkFunc to a node before its children. Null children are skipped, and there is
        /// no visited set, so the uppercase properties must form a tree. A collection is entered
        /// only when it can be treated as IEnumerable&lt;object&gt;. That holds for lists and
        /// arrays of reference types, but not for an XmlNode or an array of value types.
        /// </summary>
        private void Walk(WalkTree walkFunc, object odxChild, ODXRoot odx)
        {
            walkFunc(odxChild, odx);
            foreach (var propInfo in odxChild.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (isODXProperty(propInfo))
                {
                    if (propInfo.PropertyType.GetInterface("IEnumerable") == null)
                    {
                        var pi = propInfo.GetValue(odxChild, null);
                        if (pi != null)
                            Walk(walkFunc, pi, odx);
                    }
                    else if (propInfo.GetValue(odxChild, null) is System.Collections.Generic.IEnumerable<object> pis)
                    {
                        foreach (var pi in pis)
                            if (pi != null)
                                Walk(walkFunc, pi, odx);
                    }
                }
        }

        /// <summary>
        /// Each walk completes over the whole tree before the next one starts. So every
        /// IId.initialize call ends before any buildRefs runs, and every buildRefs ends before any
        /// initData runs.
        /// </summary>
        internal void initialize()
        {
            onParserMessage(new ParserEventArgs(this, MessageType.Information, Resources.strODXInitStartMsg));
            Walk(initializeImpl, this, this);
            Walk(buildRefsImpl, this, this);
            Walk(initDataImpl, this, this);
            onParserMessage(new ParserEventArgs(this, MessageType.Information, Resources.strODXInitEndMsg));
        }

        /// <summary>
        /// Returns the first non-null ID in this order: container, vehicle info spec, comparam
        /// spec, comparam subset. Returns null if none of them has one.
        /// </summary>
        internal string getDocRefId()
        {
            return DIAG_LAYER_CONTAINER?.ID
                ?? VEHICLE_INFO_SPEC?.ID
                ?? COMPARAM_SPEC?.ID
                ?? COMPARAM_SUBSET?.ID;
        }

        /// <summary>
        /// Adds company and tm to the container if they are missing, giving each a new id only when
        /// it is first added. It then appends mod to the revision whose label equals revision,
        /// creating that revision when no label matches. For an existing revision, stateText and tm
        /// are not applied. DIAG_LAYER_CONTAINER must be set.
        /// </summary>
        public void addModification(Modification mod, string revision, string stateText, TeamMember tm, CompanyData company)
        {
            var dlc = DIAG_LAYER_CONTAINER;
            if (dlc.COMPANY_DATAS == null)
                dlc.COMPANY_DATAS = new List<CompanyData>();
            if (!dlc.COMPANY_DATAS.Contains(company))
            {
                buildNewId(company);
                dlc.COMPANY_DATAS.Add(company);
            }
            if (company.TEAM_MEMBERS == null)
                company.TEAM_MEMBERS = new List<TeamMember>();
            if (!company.TEAM_MEMBERS.Contains(tm))
            {
                buildNewId(tm);
                company.TEAM_MEMBERS.Add(tm);
            }
            if (dlc.ADMIN_DATA == null)
                dlc.ADMIN_DATA = new AdminData();
            if (dlc.ADMIN_DATA.DOC_REVISIONS == null)
                dlc.ADMIN_DATA.DOC_REVISIONS = new List<DocRevision>();

            DocRevision docRev = null;
            foreach (var dr in dlc.ADMIN_DATA.DOC_REVISIONS)
            {
                if (dr.REVISION_LABEL == revision)
                {
                    docRev = dr;
                    break;
                }
            }
            bool newDocRev = false;
            if (docRev == null)
            {
                docRev = new DocRevision(revision, tm, stateText);
                newDocRev = true;
            }

            // MODIFICATIONS is an array, so it is copied into a list, extended and replaced. For
            // example, two existing entries become a new array of three.
            var modifications = docRev.MODIFICATIONS != null
                ? new List<Modification>(docRev.MODIFICATIONS) : new List<Modification>();
            modifications.Add(mod);
            docRev.MODIFICATIONS = modifications.ToArray();

            // A new revision joins the list only after its first modification has been stored.
            if (newDocRev)
                dlc.ADMIN_DATA.DOC_REVISIONS.Add(docRev);
        }

        /// <summary>
        /// Base variants come first, then ECU variants. Callers that take the first match therefore
        /// prefer base variants.
        /// </summary>
        public EcuVariant[] getVariants(bool includeBaseVariants = false)
        {
            var variants = new List<EcuVariant>();
            if (DIAG_LAYER_CONTAINER.BASE_VARIANTS != null)
                foreach (var variant in DIAG_LAYER_CONTAINER.BASE_VARIANTS)
                    variants.Add(variant);
            if (DIAG_LAYER_CONTAINER.ECU_VARIANTS != null)
                foreach (var ecuVariant in DIAG_LAYER_CONTAINER.ECU_VARIANTS)
                    variants.Add(ecuVariant);
            return variants.ToArray();
        }

        /// <summary>
        /// Requires an exact, case-sensitive SHORT_NAME match and searches base variants first.
        /// </summary>
        public EcuVariant getVariant(string variantName)
        {
            if (DIAG_LAYER_CONTAINER.BASE_VARIANTS != null)
                foreach (var variant in DIAG_LAYER_CONTAINER.BASE_VARIANTS)
                    if (variant.SHORT_NAME == variantName)
                        return variant;

            if (DIAG_LAYER_CONTAINER.ECU_VARIANTS != null)
                foreach (var ecuVariant in DIAG_LAYER_CONTAINER.ECU_VARIANTS)
                    if (ecuVariant.SHORT_NAME == variantName)
                        return ecuVariant;

            return null;
        }

        #region DTCs

        /// <summary>
        /// A null or empty variantName searches all variants. The first DTC DOP containing
        /// troubleCode wins, in getVariants order.
        /// </summary>
        public Dtc getDTC(int troubleCode, string variantName = null)
        {
            foreach (var ecuVariant in getVariants(false))
            {
                if (string.IsNullOrEmpty(variantName) || variantName == ecuVariant.SHORT_NAME)
                {
                    foreach (var dtcDop in ecuVariant.DiagDataDictionarySpec.DtcDops)
                        if (dtcDop.Dtcs.TryGetValue(troubleCode, out Dtc dtc))
                            return dtc;
                }
            }
            return null;
        }

        /// <summary>
        /// Keyed by TROUBLE_CODE. When several variants define the same code, the variant visited
        /// last keeps its entry, so an ECU variant replaces a base variant.
        /// </summary>
        public Dictionary<int, Dtc> getDTCs(string variantName = null)
        {
            var errorCodes = new Dictionary<int, Dtc>();
            foreach (var ecuVariant in getVariants(false))
            {
                if (string.IsNullOrEmpty(variantName) || variantName == ecuVariant.SHORT_NAME)
                {
                    foreach (var dtcDop in ecuVariant.DiagDataDictionarySpec.DtcDops)
                        foreach (var dtc in dtcDop.Dtcs.Values)
                            errorCodes[dtc.TROUBLE_CODE] = dtc;
                }
            }
            return errorCodes;
        }

        /// <summary>
        /// Collects text-table entries from value parameters whose DOP is a DataObjectProp with a
        /// text table. Keys are narrowed to byte, and a later entry for the same key overwrites an
        /// earlier one.
        /// </summary>
        private void getNegResCodes(ref Dictionary<byte, string> codes, List<ParamContainer> negResCodes)
        {
            if (negResCodes == null)
                return;

            foreach (var negResCode in negResCodes)
                foreach (var param in negResCode.PARAMS)
                {
                    if (param is ParValue parVal && parVal.DopRef is DataObjectProp dop && dop.COMPU_METHOD.TextTable != null)
                        foreach (var item in dop.COMPU_METHOD.TextTable)
                            codes[(byte)item.Key] = item.Value;
                }
        }

        /// <summary>
        /// Merges the layers in this order: the parent's global responses, the base variant's
        /// global responses, then the variant's own responses. So for the same code, the variant's
        /// own text wins.
        /// </summary>
        public Dictionary<byte, string> getNegResCodes(string variantName = null)
        {
            var codes = new Dictionary<byte, string>();
            foreach (var variant in getVariants(false))
            {
                if (string.IsNullOrEmpty(variantName) || variantName == variant.SHORT_NAME)
                {
                    getNegResCodes(ref codes, variant?.Parent?.GLOBAL_NEG_RESPONSES);
                    if (variant is BaseVariant bv)
                        getNegResCodes(ref codes, bv.GLOBAL_NEG_RESPONSES);
                    getNegResCodes(ref codes, variant.NEG_RESPONSES);
                }
            }
            return codes;
        }

        #endregion DTCs

        #region Services

        /// <summary>
        /// Looks up by SID and data identifier, passing subfunction 0xFF, the same value the main
        /// overload uses as its default.
        /// </summary>
        public DiagService getService(byte serviceId, ushort identifier, string variantName = null)
        {
            return getService(serviceId, variantName, 0xFF, identifier);
        }

        /// <summary>
        /// A service matches when its SID and Subfunction match. With filterNoResponse, a
        /// subfunction with bit 0x80 set is dropped unless it is 0xFF. For example, 0x81 gives 0x80
        /// and is excluded, while 0x01 is kept.
        /// </summary>
        public DiagService getService(byte serviceId, string variantName = null, byte subfunction = 0xFF, ushort identifier = 0xFFFF, bool filterNoResponse = true)
        {
            foreach (var ecuVariant in getVariants(false))
                if (string.IsNullOrEmpty(variantName) || variantName == ecuVariant.SHORT_NAME)
                {
                    IEnumerable<DiagService> services = ecuVariant.DiagServices.Where(x =>
                        x.SID == serviceId && x.Subfunction == subfunction
                            && (x.Subfunction == 0xFF || !filterNoResponse || (x.Subfunction & 0x80) == 0));
                    if (services.Any())
                    {
                        // When an identifier is given and this variant has no matching service
                        // that carries it, the search continues with the next variant. Without an
                        // identifier, the first match of the first matching variant is returned.
                        if (identifier != 0xFFFF)
                        {
                            DiagService ds = services.FirstOrDefault(x => x.Identifiers.FirstOrDefault(y => y.Identifier == identifier) != null);
                            if (ds != null)
                                return ds;
                        }
                        else
                            return services.First();
                    }
                }
            return null;
        }

        /// <summary>
        /// Uses the same no-response filter as getService, but keeps services with any subfunction.
        /// Results from every matching variant are collected without removing repeats.
        /// </summary>
        public DiagService[] getServices(byte serviceId, string variantName = null, bool filterNoResponse = true)
        {
            var result = new List<DiagService>();
            foreach (var ecuVariant in getVariants(false))
                if (string.IsNullOrEmpty(variantName) || variantName == ecuVariant.SHORT_NAME)
                {
                    foreach (var service in ecuVariant.DiagServices)
                        if (service.SID == serviceId)
                        {
                            if (!filterNoResponse || service.Subfunction == 0xFF || ((service.Subfunction & 0x80) == 0))
                                result.Add(service);
                        }
                }
            return result.ToArray();
        }

        public List<DiagService> getSecurityAccessRequests(string variantName = null)
        {
            // a service inherited by several variants is listed once
            List<DiagService> diagServices = new List<DiagService>(getServices(0x27, variantName).Distinct());

            // order on ServiceRequest subfunction
            diagServices.Sort((x, y) =>
            {
                return x.Subfunction.CompareTo(y.Subfunction);
            });

            // Request-seed subfunctions are odd, send-key ones even: with 1,2,3,4 this keeps 1 and 3.
            diagServices.RemoveAll(x => (x.Subfunction & 1) == 0);

            return diagServices;
        }

        #endregion Services

        /// <summary>
        /// Returns a fixed label rather than anything taken from the document's content.
        /// </summary>
        public override string ToString()
        {
            return ODX_ROOT;
        }

        #endregion Methods
    }
}
