namespace bravelia.ASAP2.Properties
{
    using System.Globalization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources
    {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    resourceMan = new System.Resources.ResourceManager("bravelia.ASAP2.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        public static string strAnnotationLabel
        {
            get
            {
                return ResourceManager.GetString("strAnnotationLabel", resourceCulture);
            }
        }

        public static string strAnnotationText
        {
            get
            {
                return ResourceManager.GetString("strAnnotationText", resourceCulture);
            }
        }

        public static string strAuthor
        {
            get
            {
                return ResourceManager.GetString("strAuthor", resourceCulture);
            }
        }

        public static string strBinEPKNotFound
        {
            get
            {
                return ResourceManager.GetString("strBinEPKNotFound", resourceCulture);
            }
        }

        public static string strBinExtWildcard
        {
            get
            {
                return ResourceManager.GetString("strBinExtWildcard", resourceCulture);
            }
        }

        public static string strBinMissingDatasegment
        {
            get
            {
                return ResourceManager.GetString("strBinMissingDatasegment", resourceCulture);
            }
        }

        public static string strBinMissingEPK
        {
            get
            {
                return ResourceManager.GetString("strBinMissingEPK", resourceCulture);
            }
        }

        public static string strCalExportFileFilter
        {
            get
            {
                return ResourceManager.GetString("strCalExportFileFilter", resourceCulture);
            }
        }

        public static string strCalImportFileFilter
        {
            get
            {
                return ResourceManager.GetString("strCalImportFileFilter", resourceCulture);
            }
        }

        public static string strCommentNotBalanced
        {
            get
            {
                return ResourceManager.GetString("strCommentNotBalanced", resourceCulture);
            }
        }

        public static string strCompuMethodError
        {
            get
            {
                return ResourceManager.GetString("strCompuMethodError", resourceCulture);
            }
        }

        public static string strConstNameIsReserved
        {
            get
            {
                return ResourceManager.GetString("strConstNameIsReserved", resourceCulture);
            }
        }

        public static string strCreateUnsupportedNode
        {
            get
            {
                return ResourceManager.GetString("strCreateUnsupportedNode", resourceCulture);
            }
        }

        public static string strDataFileChecksumFailure
        {
            get
            {
                return ResourceManager.GetString("strDataFileChecksumFailure", resourceCulture);
            }
        }

        public static string strDataFileFilter
        {
            get
            {
                return ResourceManager.GetString("strDataFileFilter", resourceCulture);
            }
        }

        public static string strDataFileWildCards
        {
            get
            {
                return ResourceManager.GetString("strDataFileWildCards", resourceCulture);
            }
        }

        public static string strDBC_BABORegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_BABORegex", resourceCulture);
            }
        }

        public static string strDBC_BABURegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_BABURegex", resourceCulture);
            }
        }

        public static string strDBC_BADEFDEFRegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_BADEFDEFRegex", resourceCulture);
            }
        }

        public static string strDBC_BADEFEnumRegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_BADEFEnumRegex", resourceCulture);
            }
        }

        public static string strDBC_BADEFMinMaxRegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_BADEFMinMaxRegex", resourceCulture);
            }
        }

        public static string strDBC_BADEFRegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_BADEFRegex", resourceCulture);
            }
        }

        public static string strDBC_BAEVRegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_BAEVRegex", resourceCulture);
            }
        }

        public static string strDBC_BARegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_BARegex", resourceCulture);
            }
        }

        public static string strDBC_BASGRegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_BASGRegex", resourceCulture);
            }
        }

        public static string strDBC_BORegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_BORegex", resourceCulture);
            }
        }

        public static string strDBC_CMBORegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_CMBORegex", resourceCulture);
            }
        }

        public static string strDBC_CMBURegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_CMBURegex", resourceCulture);
            }
        }

        public static string strDBC_CMEVRegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_CMEVRegex", resourceCulture);
            }
        }

        public static string strDBC_CMRegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_CMRegex", resourceCulture);
            }
        }

        public static string strDBC_CMSGRegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_CMSGRegex", resourceCulture);
            }
        }

        public static string strDBC_EVRegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_EVRegex", resourceCulture);
            }
        }

        public static string strDBC_NameAlreadyUsed
        {
            get
            {
                return ResourceManager.GetString("strDBC_NameAlreadyUsed", resourceCulture);
            }
        }

        public static string strDBC_SGRegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_SGRegex", resourceCulture);
            }
        }

        public static string strDBC_SigGroupRegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_SigGroupRegex", resourceCulture);
            }
        }

        public static string strDBC_SIGVALTYPERegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_SIGVALTYPERegex", resourceCulture);
            }
        }

        public static string strDBC_VALRegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_VALRegex", resourceCulture);
            }
        }

        public static string strDBC_ValTableRegex
        {
            get
            {
                return ResourceManager.GetString("strDBC_ValTableRegex", resourceCulture);
            }
        }

        public static string strDBCInvalidDLCMsg
        {
            get
            {
                return ResourceManager.GetString("strDBCInvalidDLCMsg", resourceCulture);
            }
        }

        public static string strDbcNs
        {
            get
            {
                return ResourceManager.GetString("strDbcNs", resourceCulture);
            }
        }

        public static string strDefaultInstanceCreated
        {
            get
            {
                return ResourceManager.GetString("strDefaultInstanceCreated", resourceCulture);
            }
        }

        public static string strDG
        {
            get
            {
                return ResourceManager.GetString("strDG", resourceCulture);
            }
        }

        public static string strDGBlocks
        {
            get
            {
                return ResourceManager.GetString("strDGBlocks", resourceCulture);
            }
        }

        public static string strDL
        {
            get
            {
                return ResourceManager.GetString("strDL", resourceCulture);
            }
        }

        public static string strDT
        {
            get
            {
                return ResourceManager.GetString("strDT", resourceCulture);
            }
        }

        public static string strDZ
        {
            get
            {
                return ResourceManager.GetString("strDZ", resourceCulture);
            }
        }

        public static string strEmptySystemConstant
        {
            get
            {
                return ResourceManager.GetString("strEmptySystemConstant", resourceCulture);
            }
        }

        public static string strFailedBracketsCount
        {
            get
            {
                return ResourceManager.GetString("strFailedBracketsCount", resourceCulture);
            }
        }

        public static string strFailedSCBracketsCount
        {
            get
            {
                return ResourceManager.GetString("strFailedSCBracketsCount", resourceCulture);
            }
        }

        public static string strFailedToCompile
        {
            get
            {
                return ResourceManager.GetString("strFailedToCompile", resourceCulture);
            }
        }

        public static string strFormulaCompError
        {
            get
            {
                return ResourceManager.GetString("strFormulaCompError", resourceCulture);
            }
        }

        public static string strFormulaCompileMsg
        {
            get
            {
                return ResourceManager.GetString("strFormulaCompileMsg", resourceCulture);
            }
        }

        public static string strFunBracketCountNotMatch
        {
            get
            {
                return ResourceManager.GetString("strFunBracketCountNotMatch", resourceCulture);
            }
        }

        public static string strHD
        {
            get
            {
                return ResourceManager.GetString("strHD", resourceCulture);
            }
        }

        public static string strHexExt
        {
            get
            {
                return ResourceManager.GetString("strHexExt", resourceCulture);
            }
        }

        public static string strHL
        {
            get
            {
                return ResourceManager.GetString("strHL", resourceCulture);
            }
        }

        public static string strIdentIsReserved
        {
            get
            {
                return ResourceManager.GetString("strIdentIsReserved", resourceCulture);
            }
        }

        public static string strInvalidEnum
        {
            get
            {
                return ResourceManager.GetString("strInvalidEnum", resourceCulture);
            }
        }

        public static string strInvalidFormatStr
        {
            get
            {
                return ResourceManager.GetString("strInvalidFormatStr", resourceCulture);
            }
        }

        public static string strInvalidIdentifier
        {
            get
            {
                return ResourceManager.GetString("strInvalidIdentifier", resourceCulture);
            }
        }

        public static string strInvalidLayoutPos
        {
            get
            {
                return ResourceManager.GetString("strInvalidLayoutPos", resourceCulture);
            }
        }

        public static string strInvalidPrjMissingModule
        {
            get
            {
                return ResourceManager.GetString("strInvalidPrjMissingModule", resourceCulture);
            }
        }

        public static string strInvalidValueFormat
        {
            get
            {
                return ResourceManager.GetString("strInvalidValueFormat", resourceCulture);
            }
        }

        public static string strLengthNotValid
        {
            get
            {
                return ResourceManager.GetString("strLengthNotValid", resourceCulture);
            }
        }

        public static string strLowerLimitViolation
        {
            get
            {
                return ResourceManager.GetString("strLowerLimitViolation", resourceCulture);
            }
        }

        public static string strMDFCompressFails
        {
            get
            {
                return ResourceManager.GetString("strMDFCompressFails", resourceCulture);
            }
        }

        public static string strMDFComputationMismatch
        {
            get
            {
                return ResourceManager.GetString("strMDFComputationMismatch", resourceCulture);
            }
        }

        public static string strMDFHandleNotAllocated
        {
            get
            {
                return ResourceManager.GetString("strMDFHandleNotAllocated", resourceCulture);
            }
        }

        public static string strMDFHandleRunning
        {
            get
            {
                return ResourceManager.GetString("strMDFHandleRunning", resourceCulture);
            }
        }

        public static string strMDFInvalidTSDesc
        {
            get
            {
                return ResourceManager.GetString("strMDFInvalidTSDesc", resourceCulture);
            }
        }

        public static string strMDFOpenedMsg
        {
            get
            {
                return ResourceManager.GetString("strMDFOpenedMsg", resourceCulture);
            }
        }

        public static string strMDFOpenMsg
        {
            get
            {
                return ResourceManager.GetString("strMDFOpenMsg", resourceCulture);
            }
        }

        public static string strMDFRecordSizeExeeded
        {
            get
            {
                return ResourceManager.GetString("strMDFRecordSizeExeeded", resourceCulture);
            }
        }

        public static string strMDFRefTime
        {
            get
            {
                return ResourceManager.GetString("strMDFRefTime", resourceCulture);
            }
        }

        public static string strMDFResortMsg
        {
            get
            {
                return ResourceManager.GetString("strMDFResortMsg", resourceCulture);
            }
        }

        public static string strMemorySegmentCount
        {
            get
            {
                return ResourceManager.GetString("strMemorySegmentCount", resourceCulture);
            }
        }

        public static string strMemorySegmentDesc
        {
            get
            {
                return ResourceManager.GetString("strMemorySegmentDesc", resourceCulture);
            }
        }

        public static string strMissingAxis2Layout
        {
            get
            {
                return ResourceManager.GetString("strMissingAxis2Layout", resourceCulture);
            }
        }

        public static string strMissingAxisCompuMethod
        {
            get
            {
                return ResourceManager.GetString("strMissingAxisCompuMethod", resourceCulture);
            }
        }

        public static string strMissingAxisDesc
        {
            get
            {
                return ResourceManager.GetString("strMissingAxisDesc", resourceCulture);
            }
        }

        public static string strMissingAxisLayout
        {
            get
            {
                return ResourceManager.GetString("strMissingAxisLayout", resourceCulture);
            }
        }

        public static string strMissingAxisPtsRef
        {
            get
            {
                return ResourceManager.GetString("strMissingAxisPtsRef", resourceCulture);
            }
        }

        public static string strMissingCmdRspID
        {
            get
            {
                return ResourceManager.GetString("strMissingCmdRspID", resourceCulture);
            }
        }

        public static string strMissingCompuMethod
        {
            get
            {
                return ResourceManager.GetString("strMissingCompuMethod", resourceCulture);
            }
        }

        public static string strMissingCountElements
        {
            get
            {
                return ResourceManager.GetString("strMissingCountElements", resourceCulture);
            }
        }

        public static string strMissingCriterion
        {
            get
            {
                return ResourceManager.GetString("strMissingCriterion", resourceCulture);
            }
        }

        public static string strMissingCriterionValue
        {
            get
            {
                return ResourceManager.GetString("strMissingCriterionValue", resourceCulture);
            }
        }

        public static string strMissingCurveAxisRef
        {
            get
            {
                return ResourceManager.GetString("strMissingCurveAxisRef", resourceCulture);
            }
        }

        public static string strMissingFncValuesInRecordLayout
        {
            get
            {
                return ResourceManager.GetString("strMissingFncValuesInRecordLayout", resourceCulture);
            }
        }

        public static string strMissingFormula
        {
            get
            {
                return ResourceManager.GetString("strMissingFormula", resourceCulture);
            }
        }

        public static string strMissingInputQuantity
        {
            get
            {
                return ResourceManager.GetString("strMissingInputQuantity", resourceCulture);
            }
        }

        public static string strMissingRecordLayout
        {
            get
            {
                return ResourceManager.GetString("strMissingRecordLayout", resourceCulture);
            }
        }

        public static string strMissingTabConversion
        {
            get
            {
                return ResourceManager.GetString("strMissingTabConversion", resourceCulture);
            }
        }

        public static string strMissingTypedef
        {
            get
            {
                return ResourceManager.GetString("strMissingTypedef", resourceCulture);
            }
        }

        public static string strMissingVarCharacteristic
        {
            get
            {
                return ResourceManager.GetString("strMissingVarCharacteristic", resourceCulture);
            }
        }

        public static string strMissingVarMeasurement
        {
            get
            {
                return ResourceManager.GetString("strMissingVarMeasurement", resourceCulture);
            }
        }

        public static string strMissingVarSelectionCharacteristic
        {
            get
            {
                return ResourceManager.GetString("strMissingVarSelectionCharacteristic", resourceCulture);
            }
        }

        public static string strMmdb
        {
            get
            {
                return ResourceManager.GetString("strMmdb", resourceCulture);
            }
        }

        public static string strModCommonCreated
        {
            get
            {
                return ResourceManager.GetString("strModCommonCreated", resourceCulture);
            }
        }

        public static string strNestedCommentNotAllowed
        {
            get
            {
                return ResourceManager.GetString("strNestedCommentNotAllowed", resourceCulture);
            }
        }

        public static string strNodeCompletedMsg
        {
            get
            {
                return ResourceManager.GetString("strNodeCompletedMsg", resourceCulture);
            }
        }

        public static string strNodeNameNotConform
        {
            get
            {
                return ResourceManager.GetString("strNodeNameNotConform", resourceCulture);
            }
        }

        public static string strNodeNotBalanced
        {
            get
            {
                return ResourceManager.GetString("strNodeNotBalanced", resourceCulture);
            }
        }

        public static string strNonCyclic
        {
            get
            {
                return ResourceManager.GetString("strNonCyclic", resourceCulture);
            }
        }

        public static string strNotAnA2LFile
        {
            get
            {
                return ResourceManager.GetString("strNotAnA2LFile", resourceCulture);
            }
        }

        public static string strNotSupported
        {
            get
            {
                return ResourceManager.GetString("strNotSupported", resourceCulture);
            }
        }

        public static string strNullArgumentErr
        {
            get
            {
                return ResourceManager.GetString("strNullArgumentErr", resourceCulture);
            }
        }

        public static string strNumberValuePairsInvalid
        {
            get
            {
                return ResourceManager.GetString("strNumberValuePairsInvalid", resourceCulture);
            }
        }

        public static string strODXDiagServicesHtmlTbl
        {
            get
            {
                return ResourceManager.GetString("strODXDiagServicesHtmlTbl", resourceCulture);
            }
        }

        public static string strODXDocRevHtmlTbl
        {
            get
            {
                return ResourceManager.GetString("strODXDocRevHtmlTbl", resourceCulture);
            }
        }

        public static string strODXDTCHtmlTbl
        {
            get
            {
                return ResourceManager.GetString("strODXDTCHtmlTbl", resourceCulture);
            }
        }

        public static string strODXFailedReference
        {
            get
            {
                return ResourceManager.GetString("strODXFailedReference", resourceCulture);
            }
        }

        public static string strODXHtml
        {
            get
            {
                return ResourceManager.GetString("strODXHtml", resourceCulture);
            }
        }

        public static string strODXInitEndMsg
        {
            get
            {
                return ResourceManager.GetString("strODXInitEndMsg", resourceCulture);
            }
        }

        public static string strODXInitStartMsg
        {
            get
            {
                return ResourceManager.GetString("strODXInitStartMsg", resourceCulture);
            }
        }

        public static string strODXInvalidReference
        {
            get
            {
                return ResourceManager.GetString("strODXInvalidReference", resourceCulture);
            }
        }

        public static string strODXModHtmlTbl
        {
            get
            {
                return ResourceManager.GetString("strODXModHtmlTbl", resourceCulture);
            }
        }

        public static string strODXProtocolsHtmlTbl
        {
            get
            {
                return ResourceManager.GetString("strODXProtocolsHtmlTbl", resourceCulture);
            }
        }

        public static string strODXRelDocHtmlTbl
        {
            get
            {
                return ResourceManager.GetString("strODXRelDocHtmlTbl", resourceCulture);
            }
        }

        public static string strODXTeamMemberHtmlTbl
        {
            get
            {
                return ResourceManager.GetString("strODXTeamMemberHtmlTbl", resourceCulture);
            }
        }

        public static string strOptimizeRemoveUnref
        {
            get
            {
                return ResourceManager.GetString("strOptimizeRemoveUnref", resourceCulture);
            }
        }

        public static string strOptimizeReplaced
        {
            get
            {
                return ResourceManager.GetString("strOptimizeReplaced", resourceCulture);
            }
        }

        public static string strParsingCompleted
        {
            get
            {
                return ResourceManager.GetString("strParsingCompleted", resourceCulture);
            }
        }

        public static string strPrjMissingModPar
        {
            get
            {
                return ResourceManager.GetString("strPrjMissingModPar", resourceCulture);
            }
        }

        public static string strProject
        {
            get
            {
                return ResourceManager.GetString("strProject", resourceCulture);
            }
        }

        public static string strQuotesUnbalanced
        {
            get
            {
                return ResourceManager.GetString("strQuotesUnbalanced", resourceCulture);
            }
        }

        public static string strRD
        {
            get
            {
                return ResourceManager.GetString("strRD", resourceCulture);
            }
        }

        public static string strRefAlreadyExisting
        {
            get
            {
                return ResourceManager.GetString("strRefAlreadyExisting", resourceCulture);
            }
        }

        public static string strRefChars
        {
            get
            {
                return ResourceManager.GetString("strRefChars", resourceCulture);
            }
        }

        public static string strRefFailedToIncludedMsg
        {
            get
            {
                return ResourceManager.GetString("strRefFailedToIncludedMsg", resourceCulture);
            }
        }

        public static string strRefIncludedFileMsg
        {
            get
            {
                return ResourceManager.GetString("strRefIncludedFileMsg", resourceCulture);
            }
        }

        public static string strs19Ext
        {
            get
            {
                return ResourceManager.GetString("strs19Ext", resourceCulture);
            }
        }

        public static string strStartCheckingLinks
        {
            get
            {
                return ResourceManager.GetString("strStartCheckingLinks", resourceCulture);
            }
        }

        public static string strSubject
        {
            get
            {
                return ResourceManager.GetString("strSubject", resourceCulture);
            }
        }

        public static string strUndefinedFormula
        {
            get
            {
                return ResourceManager.GetString("strUndefinedFormula", resourceCulture);
            }
        }

        public static string strUpperLimitViolation
        {
            get
            {
                return ResourceManager.GetString("strUpperLimitViolation", resourceCulture);
            }
        }

        public static string strValueFormatError
        {
            get
            {
                return ResourceManager.GetString("strValueFormatError", resourceCulture);
            }
        }

        public static string strValueOverflowError
        {
            get
            {
                return ResourceManager.GetString("strValueOverflowError", resourceCulture);
            }
        }

        public static string strValueUnkownError
        {
            get
            {
                return ResourceManager.GetString("strValueUnkownError", resourceCulture);
            }
        }

        public static string strVarMeasurementSelection
        {
            get
            {
                return ResourceManager.GetString("strVarMeasurementSelection", resourceCulture);
            }
        }

        public static string strVerbAlreadyExisting
        {
            get
            {
                return ResourceManager.GetString("strVerbAlreadyExisting", resourceCulture);
            }
        }

        public static string strWriterFailed
        {
            get
            {
                return ResourceManager.GetString("strWriterFailed", resourceCulture);
            }
        }

        public static string strWriterSuccessful
        {
            get
            {
                return ResourceManager.GetString("strWriterSuccessful", resourceCulture);
            }
        }

        public static string strWriterXMLFailed
        {
            get
            {
                return ResourceManager.GetString("strWriterXMLFailed", resourceCulture);
            }
        }

        public static string strWrongExtCANIdDef
        {
            get
            {
                return ResourceManager.GetString("strWrongExtCANIdDef", resourceCulture);
            }
        }
    }
}
