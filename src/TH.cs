/*
 * Translation helper for this tool. The constants are resource keys passed to TH.Localise, and the
 * two overrides give the ATranslator base the resource name and the provider. The name is this
 * class's namespace, and the strings come from the project's Resources resx through
 * ResxTranslationProvider.
 */
using WELNEVEL.SystemEx.Localization;
using WELNEVEL.NAVIS.MapRegister.Properties;

namespace WELNEVEL.NAVIS.MapRegister
{
    public class TH : ATranslator<TH>
    {
        public const string TITLE = "title";
        public const string T_WIN_TITLE = "T_WIN_TITLE";
        public const string T_ERROR = "T_ERROR";
        public const string ZIP_FILE_FILTER = "ZIP_FILE_FILTER";
        public const string L_SOURCE = "L_SOURCE";
        public const string L_TARGET = "L_TARGET";
        public const string L_IMPORT = "L_IMPORT";
        public const string L_CLOSE = "L_CLOSE";
        public const string C_IS_BUSY = "C_IS_BUSY";
        public const string E_DS_REGISTERED = "E_DS_REGISTERED";
        public const string E_DS_NOT_REGISTERED = "E_DS_NOT_REGISTERED";
        public const string C_FOLDER_NOT_EXIST = "C_FOLDER_NOT_EXIST";
        public const string C_FOLDER_ALREADY_EXIST = "C_FOLDER_ALREADY_EXIST";
        public const string C_FOLDER_DELETE = "C_FOLDER_DELETE";
        public const string C_ZIP_WRONG = "C_ZIP_WRONG";

        /// <summary>
        /// Evaluates at runtime to this class's namespace, WELNEVEL.NAVIS.MapRegister.
        /// </summary>
        public override string Resource { get { return GetType().Namespace; } }

        /// <summary>
        /// A new provider is created on every access of this property.
        /// </summary>
        public override ITranslationProvider Provider { get { return new ResxTranslationProvider(typeof(Resources)); } }
    }
}
