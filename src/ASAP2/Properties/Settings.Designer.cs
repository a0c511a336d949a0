namespace bravelia.ASAP2.Properties
{
    using System.Configuration;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using bravelia.Helpers;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    public sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool XCPLogShowRES
        {
            get
            {
                return ((bool)(this["XCPLogShowRES"]));
            }
            set
            {
                this["XCPLogShowRES"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool XCPLogShowDAQ
        {
            get
            {
                return ((bool)(this["XCPLogShowDAQ"]));
            }
            set
            {
                this["XCPLogShowDAQ"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool XCPLogShowCMD
        {
            get
            {
                return ((bool)(this["XCPLogShowCMD"]));
            }
            set
            {
                this["XCPLogShowCMD"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public short TTL
        {
            get
            {
                return ((short)(this["TTL"]));
            }
            set
            {
                this["TTL"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Tab")]
        public WriterIndent WriterIndent
        {
            get
            {
                return ((WriterIndent)(this["WriterIndent"]));
            }
            set
            {
                this["WriterIndent"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int WriterColumns
        {
            get
            {
                return ((int)(this["WriterColumns"]));
            }
            set
            {
                this["WriterColumns"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool WriteA2ML
        {
            get
            {
                return ((bool)(this["WriteA2ML"]));
            }
            set
            {
                this["WriteA2ML"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool RefreshCharacteristics
        {
            get
            {
                return ((bool)(this["RefreshCharacteristics"]));
            }
            set
            {
                this["RefreshCharacteristics"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CCPLogShowRES
        {
            get
            {
                return ((bool)(this["CCPLogShowRES"]));
            }
            set
            {
                this["CCPLogShowRES"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CCPLogShowDAQ
        {
            get
            {
                return ((bool)(this["CCPLogShowDAQ"]));
            }
            set
            {
                this["CCPLogShowDAQ"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CCPLogShowCMD
        {
            get
            {
                return ((bool)(this["CCPLogShowCMD"]));
            }
            set
            {
                this["CCPLogShowCMD"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int CCPTimeoutFact
        {
            get
            {
                return ((int)(this["CCPTimeoutFact"]));
            }
            set
            {
                this["CCPTimeoutFact"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public int CCPConnectionTestCycle
        {
            get
            {
                return ((int)(this["CCPConnectionTestCycle"]));
            }
            set
            {
                this["CCPConnectionTestCycle"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool RespectOptionalCmds
        {
            get
            {
                return ((bool)(this["RespectOptionalCmds"]));
            }
            set
            {
                this["RespectOptionalCmds"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool WriteCreatedInstances
        {
            get
            {
                return ((bool)(this["WriteCreatedInstances"]));
            }
            set
            {
                this["WriteCreatedInstances"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("MSB_LAST")]
        public bravelia.Helpers.BYTEORDER_TYPE ModCommonBO
        {
            get
            {
                return ((bravelia.Helpers.BYTEORDER_TYPE)(this["ModCommonBO"]));
            }
            set
            {
                this["ModCommonBO"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UDSLogShowCMD
        {
            get
            {
                return ((bool)(this["UDSLogShowCMD"]));
            }
            set
            {
                this["UDSLogShowCMD"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UDSLogShowRES
        {
            get
            {
                return ((bool)(this["UDSLogShowRES"]));
            }
            set
            {
                this["UDSLogShowRES"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UDSLogShowDAQ
        {
            get
            {
                return ((bool)(this["UDSLogShowDAQ"]));
            }
            set
            {
                this["UDSLogShowDAQ"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("9223372036854775807")]
        public long DataFileBinValue
        {
            get
            {
                return ((long)(this["DataFileBinValue"]));
            }
            set
            {
                this["DataFileBinValue"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool XCPPreventBlockMode
        {
            get
            {
                return ((bool)(this["XCPPreventBlockMode"]));
            }
            set
            {
                this["XCPPreventBlockMode"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool CCPAddressTranslation
        {
            get
            {
                return ((bool)(this["CCPAddressTranslation"]));
            }
            set
            {
                this["CCPAddressTranslation"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool DoIPLogShowCMD
        {
            get
            {
                return ((bool)(this["DoIPLogShowCMD"]));
            }
            set
            {
                this["DoIPLogShowCMD"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool DoIPLogShowRES
        {
            get
            {
                return ((bool)(this["DoIPLogShowRES"]));
            }
            set
            {
                this["DoIPLogShowRES"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("255.255.255.255")]
        public string DoIPV4BroadcastMask
        {
            get
            {
                return ((string)(this["DoIPV4BroadcastMask"]));
            }
            set
            {
                this["DoIPV4BroadcastMask"] = value;
            }
        }
    }
}
