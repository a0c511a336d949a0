/*
 * Loads ODX diagnostic data by deserialising XML into ODXRoot objects from a file's directory, a
 * whole directory, or streams. Referenced documents are keyed by their doc-ref id. The
 * two-argument open then makes the root and every sub-document share one ExternalReferences
 * dictionary and one AvailableReferences map before calling root.initialize(), and only then wraps
 * the root in an ODXFile. save writes the root and every ExternalReferences entry back as
 * tab-indented XML. getOverviewAsHtml finds the root's document containers by reflection and
 * renders each as HTML, handing trouble codes and services to two helpers; one static serializer
 * serves every read and write.
 */
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using bravelia.ASAP2.Properties;

namespace bravelia.Diagnose.ODX
{
    /// <summary>
    /// Instances come only from the static open overloads, because the constructor is private, so
    /// every ODXFile wraps a root that has already been initialised.
    /// </summary>
    public sealed class ODXFile
    {
        /// <summary>
        /// getRoot skips a file with this name (compared in lower case) when it scans a directory.
        /// </summary>
        private const string INDEX_FILE = "index.xml";
        /// <summary>
        /// On save this namespace is bound to the "xsi" prefix, so schema-instance attributes are
        /// written with that prefix.
        /// </summary>
        private const string XML_NS = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>
        /// Closes the page that Resources.strODXHtml opens; both getOverviewAsHtml and
        /// buildHtmlFromDescription prepend that resource and append this.
        /// </summary>
        private const string HTML_END = "</BODY></HTML>";
        /// <summary>
        /// Closes a nested ul together with the li that holds it, as opened by the protocol,
        /// base-variant and ECU-variant entries of the table of contents.
        /// </summary>
        private const string HTML_LIST_END = "</ul></li>";
        /// <summary>
        /// Closes the tables whose opening markup comes from the Resources table strings.
        /// </summary>
        private const string HTML_END_TABLE = "</table>";

        /// <summary>
        /// Matches one EXTERNAL-DOC element that has an HREF attribute, capturing the attribute
        /// value as hrefvalue and the text content as innerxml; text containing '&lt;' or an empty
        /// href does not match.
        /// </summary>
        private const string EXTERNAL_DOC_REF_REGEX =
            """<\s*EXTERNAL-DOC\s+?(?<href>HREF\s*=\s*"(?<hrefvalue>[^"]+)")\s*>(?<innerxml>[^<]+)</\s*EXTERNAL-DOC\s*>""";
        private static readonly Regex mExternalDocMatcher =
            new(EXTERNAL_DOC_REF_REGEX, RegexOptions.IgnoreCase);

        /// <summary>
        /// The reference is fixed, but the root it points to stays mutable, and save writes its
        /// current state.
        /// </summary>
        public readonly ODXRoot ODX;

        private ODXFile(ODXRoot odx)
        {
            ODX = odx;
        }

        /// <summary>
        /// getRoot sets this to the scanned file's path; buildHtmlFromDescription builds its link
        /// paths from its directory.
        /// </summary>
        public string SourceFile => ODX.SourceFile;

        /// <summary>
        /// Overwrites path with the root, then writes each referenced document into the directory
        /// of path, while the main writer is still open.
        /// </summary>
        public void save(string path)
        {
            using (var writer = new XmlTextWriter(path, Encoding.UTF8))
            {
                writer.Formatting = Formatting.Indented;
                writer.IndentChar = '\t';
                writer.Indentation = 1;
                // The same namespace set is reused for the referenced documents, so they carry the
                // same xsi prefix.
                XmlSerializerNamespaces ns = new();
                ns.Add("xsi", XML_NS);
                mSerializer.Serialize(writer, ODX, ns);
                foreach (var odxRoot in ODX.ExternalReferences)
                {
                    // an XML file holds one document: a referenced one goes next to path, named by its DOCREF
                    using (var extWriter = new XmlTextWriter(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), odxRoot.Key + ".odx"), Encoding.UTF8) { Formatting = Formatting.Indented, IndentChar = '\t', Indentation = 1 })
                        mSerializer.Serialize(extWriter, odxRoot.Value, ns);
                }
            }
        }
        /// <summary>
        /// Makes two passes over each non-null container: first a table of contents of anchor
        /// links, then the sections whose ids those anchors target. A heading id and its link must
        /// be changed together.
        /// </summary>
        public string getOverviewAsHtml()
        {
            // Start time in milliseconds, used for the generation time in the footer.
            int ticks = Environment.TickCount;
            StringBuilder html = new();
            html.Append(Resources.strODXHtml);
            html.Append("<h1>Overview</h1><ul>");
            // IsSubclassOf leaves out properties typed exactly as BaseDocInfoContainer, so only
            // derived container types are rendered.
            foreach (var prop in typeof(ODXRoot).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (prop.PropertyType.IsSubclassOf(typeof(BaseDocInfoContainer)))
                {
                    var container = prop.GetValue(ODX, null) as BaseDocInfoContainer;
                    if (container != null)
                    {
                        if (container.ADMIN_DATA != null)
                        {
                            html.Append("<li><a href='#ADMIN_DATA'>Administrative data</a></li>");
                        }
                        // The Team members link appears for any non-empty company data, but the
                        // Related Documents link appears only when at least one company has a
                        // RELATED_DOCS array with elements.
                        if (container.COMPANY_DATAS != null && container.COMPANY_DATAS.Count > 0)
                        {
                            html.Append("<li><a href='#TEAM_MEMBERS'>Team members</a></li>");
                            bool relatedDocEntryExists = false;
                            foreach (var companyData in container.COMPANY_DATAS)
                            {
                                if (companyData.COMPANY_SPECIFIC_INFO?.RELATED_DOCS?.Length > 0)
                                {
                                    relatedDocEntryExists = true;
                                    break;
                                }
                            }
                            if (relatedDocEntryExists)
                            {
                                html.Append("<li><a href='#RELATED_DOCS'>Related Documents</a></li>");
                            }
                        }
                        // Only DiagLayerContainer carries protocols and variants, so the other
                        // container types skip those parts.
                        var diagLayerContainerContent = container as DiagLayerContainer;
                        if (diagLayerContainerContent != null)
                        {
                            if (diagLayerContainerContent.PROTOCOLS?.Count > 0)
                            {
                                html.Append("<li><a href='#PROTOCOLS'>Defined protocols</a><ul>");
                                foreach (var protocol in diagLayerContainerContent.PROTOCOLS)
                                {
                                    // The anchor uses protocol.ID, and the protocol section
                                    // heading further down uses the same ID as its id.
                                    html.Append(string.Format("<li><a href='#{0}'>{1}</a></li>", protocol.ID, protocol));
                                }
                                html.Append(HTML_LIST_END);
                            }
                            if (diagLayerContainerContent.BASE_VARIANTS?.Count > 0)
                            {
                                html.Append("<li><a href='#BASE_VARIANTS'>Base variants</a><ul>");
                                foreach (var bv in diagLayerContainerContent.BASE_VARIANTS)
                                {
                                    // Base variants are anchored by SHORT_NAME, which ECU variant
                                    // headings later link to through Parent.SHORT_NAME.
                                    html.Append(string.Format("<li><a href='#{0}'>{1}</a></li>", bv.SHORT_NAME, bv));
                                }
                                html.Append(HTML_LIST_END);
                            }
                            if (diagLayerContainerContent.ECU_VARIANTS?.Count > 0)
                            {
                                html.Append("<li><a href='#ECU_VARIANTS'>ECU variants</a><ul>");
                                foreach (var ecu in diagLayerContainerContent.ECU_VARIANTS)
                                {
                                    html.Append(string.Format("<li><a href='#{0}'>{1}</a></li>", ecu.SHORT_NAME, ecu));
                                }
                                html.Append(HTML_LIST_END);
                            }
                        }
                        // Ends the table-of-contents list and puts the container's Description
                        // before the detailed sections.
                        html.Append("</ul>" + container.Description);
                        if (container.ADMIN_DATA != null)
                        {
                            html.Append("<h2 id='ADMIN_DATA'>Administrative data</h2>");
                            if (!string.IsNullOrEmpty(container.ADMIN_DATA.LANGUAGE))
                            {
                                html.Append("<p>Language: " + container.ADMIN_DATA.LANGUAGE + "</p>");
                            }
                            if (container.ADMIN_DATA.DOC_REVISIONS?.Count > 0)
                            {
                                html.Append("<h3>Revisions</h3>");
                                html.Append(Resources.strODXDocRevHtmlTbl);
                                foreach (var rev in container.ADMIN_DATA.DOC_REVISIONS)
                                {
                                    // One row per revision: a link to its modifications heading,
                                    // the date in invariant culture, the tool, a team-member link
                                    // or an empty cell when TeamMemberRef is null, and the state.
                                    html.Append(new[]
                                    {
                                        $"<a href='#{rev.REVISION_LABEL}'>{rev.REVISION_LABEL}</a>",
                                        rev.DATE.ToString(CultureInfo.InvariantCulture),
                                        rev.TOOL,
                                        rev.TeamMemberRef != null
                                            ? string.Format("<a href='#{0}'>{1}</a>", rev.TEAM_MEMBER_REF.ID_REF, rev.TeamMemberRef)
                                            : string.Empty,
                                        rev.STATE
                                    }.buildHtmlTableLine());
                                }
                                html.Append(HTML_END_TABLE);
                                html.Append("<h3>Modifications</h3>");
                                // A second pass writes a heading with id REVISION_LABEL only for
                                // revisions that have MODIFICATIONS, while the revision table
                                // links every label.
                                foreach (var rev in container.ADMIN_DATA.DOC_REVISIONS)
                                {
                                    if (rev.MODIFICATIONS != null)
                                    {
                                        html.Append("<h4 id='" + rev.REVISION_LABEL + "'>Revision " + rev.REVISION_LABEL + "</h4>");
                                        html.Append(Resources.strODXModHtmlTbl);
                                        foreach (var mod in rev.MODIFICATIONS)
                                        {
                                            html.Append(new[] { mod.REASON, mod.CHANGE }.buildHtmlTableLine());
                                        }
                                        html.Append(HTML_END_TABLE);
                                    }
                                }
                            }
                        }
                        // The Related Documents heading and table are written whenever company
                        // data exists, so they may have no rows, even when the table of contents
                        // has no link to them.
                        if (container.COMPANY_DATAS?.Count > 0)
                        {
                            html.Append("<h3 id='TEAM_MEMBERS'>Team members</h3>");
                            html.Append(Resources.strODXTeamMemberHtmlTbl);
                            foreach (var companyData in container.COMPANY_DATAS)
                            {
                                if (companyData.TEAM_MEMBERS != null)
                                {
                                    foreach (var mem in companyData.TEAM_MEMBERS)
                                    {
                                        html.Append(new[]
                                        {
                                            companyData.ToString(),
                                            string.IsNullOrEmpty(mem.EMAIL) ? mem.ToString() : string.Format("<a href='mailto://{0}'>{1}</a>", mem.EMAIL, mem.ToString()),
                                            mem.DEPARTMENT,
                                            mem.PHONE,
                                            mem.FAX,
                                            mem.ADDRESS,
                                            mem.ZIP,
                                            mem.CITY
                                        }.buildHtmlTableLine(mem.ID));
                                    }
                                }
                            }
                            html.Append(HTML_END_TABLE);
                            html.Append("<h3 id='RELATED_DOCS'>Related Documents</h3>");
                            html.Append(Resources.strODXRelDocHtmlTbl);
                            foreach (var companyData in container.COMPANY_DATAS)
                            {
                                if (companyData.COMPANY_SPECIFIC_INFO?.RELATED_DOCS != null)
                                {
                                    foreach (var rdoc in companyData.COMPANY_SPECIFIC_INFO.RELATED_DOCS)
                                    {
                                        html.Append(new[]
                                        {
                                            companyData.LONG_NAME,
                                            rdoc.XDOC.ToString(),
                                            rdoc.XDOC.NUMBER,
                                            rdoc.XDOC.STATE,
                                            rdoc.XDOC.DATE.ToString(CultureInfo.InvariantCulture),
                                            rdoc.XDOC.PUBLISHER
                                        }.buildHtmlTableLine());
                                    }
                                }
                            }
                            html.Append(HTML_END_TABLE);
                        }
                        if (diagLayerContainerContent != null)
                        {
                            if (diagLayerContainerContent.PROTOCOLS?.Count > 0)
                            {
                                html.Append("<h3 id='PROTOCOLS'>Defined Protocols</h3>");
                                foreach (var protocol in diagLayerContainerContent.PROTOCOLS)
                                {
                                    // A protocol without parameters gets no section, although the
                                    // table of contents still links to its ID.
                                    if (protocol.Parameters.Count > 0)
                                    {
                                        html.Append(string.Format("<h4 id='{0}'>Protocol {1} ({2})</h4>{3}",
                                            protocol.ID, protocol, protocol.TYPE, protocol.Description));
                                        html.Append(Resources.strODXProtocolsHtmlTbl);
                                        foreach (var para in protocol.Parameters)
                                        {
                                            // Every "<br>" is removed from the parameter
                                            // description before it goes into the cell.
                                            html.Append(new[] { para.ToString(), para.VALUE, para.Description.Replace("<br>", string.Empty) }.buildHtmlTableLine());
                                        }
                                        html.Append(HTML_END_TABLE);
                                    }
                                }
                            }
                            if (diagLayerContainerContent.BASE_VARIANTS?.Count > 0)
                            {
                                html.Append(string.Format("<h3 id='BASE_VARIANTS'>Base variants</h3><p>{0} defined base variants</p>",
                                    diagLayerContainerContent.BASE_VARIANTS.Count));
                                foreach (var bv in diagLayerContainerContent.BASE_VARIANTS)
                                {
                                    html.Append(string.Format("<h4 id='{0}'>{1}</h4><p>{2}</p>", bv.SHORT_NAME, bv, bv.Description));
                                    if (bv.Protocols.Count > 0)
                                    {
                                        html.Append("<p>Supported protocol(s): ");
                                        foreach (var prtc in bv.Protocols)
                                        {
                                            html.Append(string.Format("<a href='#{0}'>{1}</a>, ", prtc.ID, prtc));
                                        }
                                        // Removes the ", " left after the last protocol; Count > 0
                                        // ensures at least one was appended.
                                        html.Remove(html.Length - 2, 2);
                                        html.Append("</p>");
                                    }
                                    appendDiagnosticTroubleCodes(bv, html);
                                    appendDiagServices(bv, html);
                                }
                            }
                            if (diagLayerContainerContent.ECU_VARIANTS?.Count > 0)
                            {
                                html.Append(string.Format("<h3 id='ECU_VARIANTS'>ECU variants</h3><p>{0} defined ECU variants</p>",
                                    diagLayerContainerContent.ECU_VARIANTS.Count));
                                foreach (var ev in diagLayerContainerContent.ECU_VARIANTS)
                                {
                                    // An ECU variant without a Parent gets only a flagged heading.
                                    // With a Parent, the protocols come from the Parent, while the
                                    // trouble codes and services come from the ECU variant itself.
                                    if (ev.Parent == null)
                                    {
                                        html.Append(string.Format("<h4 id='{0}'>{1} (Base variant not defined)!</h4>", ev.SHORT_NAME, ev));
                                    }
                                    else
                                    {
                                        html.Append(string.Format("<h4 id='{0}'>{1} (Base variant <a href='#{2}'>{3}</a>)</h4><p>{4}<p>",
                                            ev.SHORT_NAME, ev, ev.Parent.SHORT_NAME, ev.Parent, ev.Description));
                                        if (ev.Parent.Protocols.Count > 0)
                                        {
                                            html.Append("<p>Supported protocol(s): ");
                                            foreach (var prtc in ev.Parent.Protocols)
                                            {
                                                html.Append(string.Format("<a href='#{0}'>{1}</a>, ", prtc.ID, prtc));
                                            }
                                            html.Remove(html.Length - 2, 2);
                                            html.Append("</p>");
                                        }
                                        appendDiagnosticTroubleCodes(ev, html);
                                        appendDiagServices(ev, html);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            var generatedOn = DateTime.Now.ToString(CultureInfo.InvariantCulture);
            // TickCount is in milliseconds; for example, a difference of 1530 gives 1.53, which
            // the footer shows as "1.53".
            var generationTime = (Environment.TickCount - ticks) / 1000.0;
            // GetEntryAssembly can return null, and then the name and version in the footer are
            // empty.
            var asm = Assembly.GetEntryAssembly()?.GetName();
            html.Append($"<hr/><p style='font-size:80%;color:gray;'>Generated on {generatedOn} by {asm?.Name} {asm?.Version} in {generationTime:f2} seconds<br/>source file: {SourceFile}</p>");
            html.Append(HTML_END);
            return html.ToString();
        }

        /// <summary>
        /// Groups services under each functional class they reference. A service with two
        /// references appears in both groups, and one with none appears nowhere. SortedDictionary
        /// orders the groups by FunctClass's default comparison.
        /// </summary>
        private void appendDiagServices(EcuVariant ecu, StringBuilder content)
        {
            var collect = new SortedDictionary<FunctClass, List<DiagService>>();
            foreach (var diagService in ecu.DiagServices)
            {
                foreach (var functref in diagService.FunctClassRefs)
                {
                    List<DiagService> srv;
                    if (!collect.TryGetValue(functref, out srv))
                    {
                        srv = new List<DiagService>();
                        collect[functref] = srv;
                    }
                    srv.Add(diagService);
                }
            }
            // When no service references a functional class, nothing is written, not even the
            // heading.
            if (collect.Count == 0) { return; }
            content.Append("<h4>Supported diagnostic services</h4>");
            content.Append(Resources.strODXDiagServicesHtmlTbl);
            foreach (var functClass in collect)
            {
                foreach (var diagService in functClass.Value)
                {
                    // Services without RequestRef are skipped. Otherwise the first request
                    // parameter must be a ParCodedConst, or the cast throws. Its CODED_VALUE is
                    // printed as at least two hex digits, so 16 gives "0x10".
                    if (diagService.RequestRef != null)
                    {
                        content.Append(new[]
                        {
                            functClass.Key.ToString(),
                            diagService.ToString(),
                            "0x" + ((ParCodedConst)diagService.RequestRef.PARAMS[0]).CODED_VALUE.ToString("X2"),
                            diagService.Addressing.ToString(),
                            diagService.SEMANTIC
                        }.buildHtmlTableLine());
                    }
                }
            }
            content.Append(HTML_END_TABLE);
        }

        /// <summary>
        /// Writes one flat table of every DTC across all DTC DOPs of the variant. A DOP list that
        /// is present but holds no DTCs still produces a table with headers only.
        /// </summary>
        private void appendDiagnosticTroubleCodes(EcuVariant ecu, StringBuilder content)
        {
            if (ecu.DiagDataDictionarySpec.DtcDops.Count == 0) { return; }
            content.Append("<h4>Defined diagnostic trouble codes</h4>");
            content.Append(Resources.strODXDTCHtmlTbl);
            foreach (var dtcdop in ecu.DiagDataDictionarySpec.DtcDops)
            {
                foreach (var dtc in dtcdop.Dtcs.Values)
                {
                    // X6 pads to six hex digits; for example, 0x12AB gives "0x0012AB".
                    content.Append(new[]
                    {
                        dtc.DISPLAY_TROUBLE_CODE,
                        dtc.TEXT,
                        "0x" + dtc.TROUBLE_CODE.ToString("X6")
                    }.buildHtmlTableLine());
                }
            }
            content.Append(HTML_END_TABLE);
        }
        /// <summary>
        /// Every other file in the directory of path becomes a candidate reference. The named file
        /// becomes the root only if it deserialises and has a non-empty doc-ref id; otherwise
        /// getRoot yields null for the root.
        /// </summary>
        public static ODXFile open(string path)
        {
            return open(getRoot(path, isFile: true, out IDictionary<string, ODXRoot> subODXs), subODXs);
        }

        /// <summary>
        /// Root and sub-documents receive the same dictionary instances, so an entry added through
        /// any document's ExternalReferences is one that save writes out. The sharing has to happen
        /// before initialize, which runs last.
        /// </summary>
        public static ODXFile open(ODXRoot root, IDictionary<string, ODXRoot> subODXs)
        {
            root.ExternalReferences = new Dictionary<string, ODXRoot>();
            root.AvailableReferences = subODXs;
            foreach (var subODX in subODXs.Values)
            {
                subODX.ExternalReferences = root.ExternalReferences;
                subODX.AvailableReferences = root.AvailableReferences;
            }
            root.initialize();
            return new ODXFile(root);
        }

        /// <summary>
        /// The main stream must deserialise and carry a MODEL_VERSION, or NonCompliantException is
        /// thrown.
        /// </summary>
        public static ODXFile open(Stream mainOdxStream, IEnumerable<Stream> odxReferencesStream = null)
        {
            var root = (ODXRoot)mSerializer.Deserialize(mainOdxStream);
            if (root == null) { throw new NonCompliantException("not an ODX file"); }
            if (string.IsNullOrEmpty(root.MODEL_VERSION))
            {
                throw new NonCompliantException("ODX file must be at least Version 2.0.1.");
            }
            var subOdxs = new Dictionary<string, ODXRoot>();
            if (odxReferencesStream != null)
            {
                foreach (var odxRefStream in odxReferencesStream)
                {
                    var subOdx = (ODXRoot)mSerializer.Deserialize(odxRefStream);
                    var docId = subOdx.getDocRefId();
                    // Sub-documents whose doc-ref id is null are dropped. When two share an id,
                    // the later one wins; an empty id is still kept here, unlike in getRoot.
                    if (docId != null) { subOdxs[docId] = subOdx; }
                }
            }
            return open(root, subOdxs);
        }

        /// <summary>
        /// With isFile true, filepath names a file, its directory is scanned, and the root is
        /// picked only by a case-insensitive name match. With isFile false, filepath is the
        /// directory, and the first file in GetFiles order that has a non-empty
        /// DIAG_LAYER_CONTAINER.ID becomes the root.
        /// </summary>
        private static ODXRoot getRoot(string filepath, bool isFile, out IDictionary<string, ODXRoot> subODXs)
        {
            ODXRoot root = null;
            subODXs = new Dictionary<string, ODXRoot>();
            var searchNames = isFile ? Path.GetDirectoryName(filepath) : filepath;
            var searchFile = isFile ? Path.GetFileName(filepath).ToLower() : null;
            foreach (var path in Directory.GetFiles(searchNames, "*.*", SearchOption.TopDirectoryOnly))
            {
                string filename = Path.GetFileName(path);
                string lowName = filename.ToLower();
                if (lowName == INDEX_FILE) continue;
                try
                {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var odx = (ODXRoot)mSerializer.Deserialize(fs);
                        var docId = odx.getDocRefId();
                        // A file without a doc-ref id is ignored entirely, even if it is the named
                        // one.
                        if (string.IsNullOrEmpty(docId)) continue;
                        odx.SourceFile = path;
                        if (lowName == searchFile || (string.IsNullOrEmpty(searchFile) && root == null
                            && !string.IsNullOrEmpty(odx.DIAG_LAYER_CONTAINER?.ID)))
                        {
                            root = odx;
                        }
                        else { subODXs[docId] = odx; }
                    }
                }
                catch
                {
                    // pdx & idx file
                }
            }
            return root;
        }

        /// <summary>
        /// Treats path as a directory, so the root is the first container document found, or null
        /// when none qualifies.
        /// </summary>
        public static ODXRoot getPDXRoot(string path, out IDictionary<string, ODXRoot> subODXs)
        {
            return getRoot(path, false, out subODXs);
        }

        #region Tools
        /// <summary>
        /// Built once when the type is initialised, and shared by every open, save and the
        /// assembly's other users.
        /// </summary>
        internal static readonly XmlSerializer mSerializer = new(typeof(ODXRoot));

        /// <summary>
        /// A null or empty value returns null and leaves any existing node untouched. Otherwise
        /// value must be a well-formed XML fragment, or setting InnerXml throws. A new DESC element
        /// belongs to a throwaway document and has to be imported before it can go into another
        /// one.
        /// </summary>
        internal static XmlNode buildXmlNodeFromHtmlText(XmlNode node, string value)
        {
            if (string.IsNullOrEmpty(value)) { return null; }
            if (node != null)
            {
                node.InnerXml = value;
                return node;
            }

            var desc = new XmlDocument().CreateNode(XmlNodeType.Element, "DESC", null);
            desc.InnerXml = value;
            return desc;
        }

        public string buildHtmlFromDescription(string content)
        {
            Match match;
            var res = content;
            var i = 0;
            // Searching resumes at the start of the last replacement; the inserted tag has no
            // EXTERNAL-DOC element, so the next match lies further on.
            while ((match = mExternalDocMatcher.Match(res, i)).Success)
            {
                var temp = new StringBuilder(res);
                var link = match.Groups["hrefvalue"].Value;
                var tag = string.Format("<li><a href=\"file://{0}/{1}\">{2}</a></li>", Path.GetDirectoryName(SourceFile).Replace('\\', '/'), link.Replace("%20", " "), match.Groups["innerxml"].Value);
                // The index and length restrict the replacement to this one occurrence, so
                // identical elements elsewhere are handled in their own iterations.
                res = temp.Replace(match.Value, tag, match.Index, match.Value.Length).ToString();
                i = match.Index;
            }

            StringBuilder html = new(res);
            // StringBuilder.Replace is case-sensitive, unlike the regex, so only wrappers written
            // exactly like this become a paragraph.
            html.Replace("</EXTERNAL-DOCS>", "</p>");
            html.Replace("<EXTERNAL-DOCS>", "<p>External Documents:");
            // The page start and end are added last, so the earlier replacements never touch the
            // resource markup.
            html.Insert(0, Resources.strODXHtml);
            html.Append(HTML_END);
            return html.ToString();
        }
        #endregion
    }

}
