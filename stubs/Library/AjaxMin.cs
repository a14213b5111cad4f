// Stand-in for AjaxMin (Microsoft.Ajax.Utilities): Minifier.MinifyJavaScript with CodeSettings, handing on to NUglify 1.24.0.
using System;

namespace Microsoft.Ajax.Utilities
{
    /// <summary>
    /// Only MakeImmediateSafe exists here, so it is the default; in AjaxMin the default is Ignore.
    /// </summary>
    public enum EvalTreatment { MakeImmediateSafe }

    public class CodeSettings
    {
        public EvalTreatment EvalTreatment { get; set; }
        public bool PreserveImportantComments { get; set; } = true;
    }

    public class Minifier
    {
        public string MinifyJavaScript(string source, CodeSettings codeSettings)
        {
            var result = NUglify.Uglify.Js(source, new NUglify.JavaScript.CodeSettings
            {
                EvalTreatment = (NUglify.JavaScript.EvalTreatment)Enum.Parse(typeof(NUglify.JavaScript.EvalTreatment), codeSettings.EvalTreatment.ToString()),
                PreserveImportantComments = codeSettings.PreserveImportantComments
            });
            return result.Code ?? source;
        }
    }
}
