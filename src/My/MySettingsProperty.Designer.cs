namespace SLSQLite._18.My
{
    [global::Microsoft.VisualBasic.CompilerServices.StandardModule()]
    [Microsoft.VisualBasic.HideModuleName()]
    [System.Diagnostics.DebuggerNonUserCode()]
    internal sealed class MySettingsProperty
    {

        [System.ComponentModel.Design.HelpKeywordAttribute("My.Settings")]
        internal static global::SLSQLite._18.My.MySettings Settings
        {
            get
            {
                return global::SLSQLite._18.My.MySettings.Default;
            }
        }
    }
}
