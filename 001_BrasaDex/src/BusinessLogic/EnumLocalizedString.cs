/*
 * Turns an enum value into display text by looking up its name in the project's resource strings
 * for the current UI culture, and falls back to the name itself when no entry exists.
 */
namespace BrasaDex.BusinessLogic {

    public class EnumLocalizedString {
        // this need to be of the type System.resource.resource manager
        //This object will hold the resource files and will allow us to get the data
        private static System.Resources.ResourceManager _resManager=Resources.Resources.ResourceManager;

         /*Getting the translated string. */
        /*get a string like string description of enum, based on the current culture your application runs*/
        public static string EnumDescription(System.Enum enumValue) {
            //Getting the enum string value
            string name = enumValue.ToString();
            //Getting translated string from the resource manager
            var translatedString = _resManager.GetString(name);
            //If a translated value cannot be found
            //return the enum's ToString()
            if (translatedString == null) {
                // Without a resource entry the enum name is shown as is. A combined flags value
                // produces a name such as "Error, Warning", which needs an entry under exactly
                // that key.
                return enumValue.ToString();
            } else {
                return translatedString;
            }
        }
    }
}
