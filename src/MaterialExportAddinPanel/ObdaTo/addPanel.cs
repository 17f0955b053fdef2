/*
 * At Revit startup, builds one ribbon panel with two push buttons. The first button runs
 * SettingsCommand. The second button runs SeltaDexWebsite, which opens a web address read from
 * configuration. Button icons are PNG files loaded from the add-in assembly's own folder, and if
 * any icon fails to load, startup stops before the panel is created. The settings button's F1 help
 * link also comes from readConfig, while the web button's help link is fixed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using System.Diagnostics;



namespace ObdaTo
{
    public class addPanel : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            // All four icon files must sit in the same folder as the loaded DLL, because each
            // image path is built from this directory.
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string largeImage = "large.png";
            string smallImage = "small.png";

            // Main Tab
            string mainTabName = "SeltaDex";
            BitmapImage iconLarge;
            BitmapImage iconSmall;

            // WEB 
            string largeImageWeb = "largeQuestion.png";
            string smallImageWeb = "smallQuestion.png";
            // Setting Button
            string settingBtnName = "SeltaDex";
            // Web
            string webBtnName = "Go to web";

            BitmapImage iLargeWeb;
            BitmapImage iSmallWeb;



            // All four images load inside one try block, so a single missing or unreadable file
            // returns Failed and no buttons are added.
            try
            {
                iconLarge = new BitmapImage(new Uri(path + @"\" + largeImage));
                iconSmall = new BitmapImage(new Uri(path + @"\" + smallImage));

                iLargeWeb = new BitmapImage(new Uri(path + @"\" + largeImageWeb));
                iSmallWeb = new BitmapImage(new Uri(path + @"\" + smallImageWeb));
            }
            catch
            {
                TaskDialog.Show("Error", "No images found");
                return Result.Failed;
            }

            // Button to go to setting page
            PushButtonData SettingBtn = new PushButtonData(mainTabName, settingBtnName, typeof(SettingsCommand).Assembly.Location, typeof(SettingsCommand).FullName);
            SettingBtn.Image = iconSmall;
            SettingBtn.LargeImage = iconLarge;
            SettingBtn.ToolTip = "Get accurate, LEED-, BREEAM- and standards-compliant life-cycle assessment done in just one click.";

            // The settings button's F1 help URL is read from configuration under this key, so
            // changing the link needs no rebuild.
            string keyUrl= readConfig.getConfigByKey("F1_help_url");
            ContextualHelp SettingBtnHelp = new ContextualHelp(ContextualHelpType.Url, keyUrl);
            SettingBtn.SetContextualHelp(SettingBtnHelp);



            // The command class is named as a string, so renaming SeltaDexWebsite or the DLL
            // breaks this button, and Revit only reports it when the button is used.
            PushButtonData WebBtn = new PushButtonData(webBtnName, "Go to web", path + @"\" + "MaterialExportAddinPanel.dll", "ObdaTo.SeltaDexWebsite");

            WebBtn.Image = iSmallWeb;
            WebBtn.LargeImage = iLargeWeb;
            WebBtn.ToolTip = "Open the website to learn more and get support";
            ContextualHelp mBtnHelp = new ContextualHelp(ContextualHelpType.Url, "http://www.lcapartner.example");
            WebBtn.SetContextualHelp(mBtnHelp);




            // Creating the Main Panel
            RibbonPanel mPanel = application.CreateRibbonPanel(mainTabName);

            // Buttons appear in the order they are added. CreateRibbonPanel with only a name puts
            // the panel on the Add-Ins tab.
            mPanel.AddItem(SettingBtn);
            mPanel.AddItem(WebBtn);

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        /// <summary>
        /// Reads an image from a resource embedded in this assembly, not from disk. It throws
        /// FileNotFoundException when no resource matches the given name.
        /// </summary>
        private static System.Windows.Media.ImageSource bmpImageSource(String embeddedPath)
        {
            System.IO.Stream stream = typeof(addPanel).Assembly.GetManifestResourceStream(
                embeddedPath);
            if (null == stream)
            {
                throw new System.IO.FileNotFoundException(embeddedPath);
            }
            BitmapImage bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = stream;
            bmp.EndInit();
            return bmp;
        }
    }


    /// <summary>
    /// Manual transaction mode means Revit opens no transaction for this command; the command
    /// doesn't change the model anyway.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class SeltaDexWebsite : IExternalCommand
    {

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The URL comes from the openweb_url configuration key.
            Process.Start(readConfig.getConfigByKey("openweb_url"));
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
