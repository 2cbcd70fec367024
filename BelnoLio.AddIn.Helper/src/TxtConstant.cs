namespace BelnoLio.AddIn.Helper
{
    public class TxtConstant
    {



        public const string ProtectedViewDocument_Message = "Document is currently loaded in protected view. Do you want to continue?";
        public const string ProtectedViewDocument_Header = "Protected View";

        public const string NoDocumentSelectedToView_Message = "There is no document currently selected to view, Please open document to upload.";
        public const string NoDocumentSelectedToView_Header = "Can not upload document";


        public const string DocumentWithUnsavedChanges_Message = "Changes are not saved. Do you want to save changes and upload?.";
        public const string DocumentWithUnsavedChanges_Header = "Unsaved changes";

        public const string DocumentPasswordProtected_Message = "Current document is password protected. Do you want to continue with upload";
        public const string DocumentPasswordProtected_Header = "Document Password protected";

        public const string DocumentNotFound_Message = "Application can not upload blank document";
        public const string DocumentNotFound_Header = "Document error";


        public const string ExceptionUploadDocument_Message = "Application can not upload document";
        public const string ExceptionUploadDocument_Header = "Upload document error";


        public const string UnknownTypeDocument_Message = "Document type can not be determined";
        public const string UnknownTypeDocument_Header = "Document error";


        /// <summary>
        /// Uppercase HH is the 24-hour clock, so a morning and an afternoon time give different names.
        /// </summary>
        public const string Email_Name_DateFormat = "yyyyMMddHHmmss";
        public const string Email_Extension = "msg";



        //outlook addin
        public const string Ribbon_Tab_Label = "Fennotra";
        public const string Ribbon_Upload_Button_Label = "Upload Document";
        public const string Ribbon_Upload_Button_Tooltip = "Upload document to Fennotra";


        /// <summary>
        /// The part before the '_' names the dialog folder under the BelnoLio install directory.
        /// The whole value also forms part of the names of the browser pipes searched for.
        /// </summary>
        public const string AddDocumentAppName = "AddDocumentDialog_BelnoLio";
        /// <summary>
        /// These app names are the key prefixes looked up in Applications.cfg.
        /// </summary>
        public const string BelnoLioAppName = "BelnoLio";
        public const string FennotraBrowserAppName = "FennotraBrowser";

        /// <summary>
        /// These are environment variable names whose values are file paths; the folder holding
        /// each file is used as the install directory.
        /// </summary>
        public const string BelnoLioEnvironmenPath = "BelnoLioPath";
        public const string FennotraBrowserEnvironmenPath = "FennotraBrowserPath";
    }



}
