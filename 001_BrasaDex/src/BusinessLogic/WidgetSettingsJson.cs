namespace BrasaDex.BusinessLogic {
    using Newtonsoft.Json;

    /// <summary>
    /// Builds a widget's settings (WIDGET.WIDGETSETTINGSJSON) from its toolbar row: the caption
    /// class, and where the toolbar has a script, the script and the toolbar's own member list
    /// (text that starts with ", name: value", or null).
    /// </summary>
    public static class WidgetSettingsJson {

        public static string BuildJson(string toolbarCls) {
            return "{ toolbar: { cls: " + JsonConvert.ToString(toolbarCls) + " } }";
        }

        public static string BuildJson(string toolbarCls, string toolbarJs, string toolbarText) {
            return "{ toolbar: { cls: " + JsonConvert.ToString(toolbarCls) + ", js: " + JsonConvert.ToString(toolbarJs) + (toolbarText ?? string.Empty) + " } }";
        }
    }
}
