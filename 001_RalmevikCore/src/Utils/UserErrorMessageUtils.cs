/*
 * Builds the connection-failure text shown to users and the text of a server notification.
 * GetErrorUserMessage returns text only while the static showErrorUserMessage flag is set. It
 * first asks the shared ApplicationManager for the localized string. When that lookup throws or
 * yields nothing, it falls back to built-in translations chosen by the host Office application's
 * UI language ID. GetNotificationMessage formats the notification title and body held by
 * NotificationAPI.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Windows.Forms;
using Ralmevik.Core.Manager;
using static Ralmevik.Core.RestAPIProofing.NotificationAPI;

namespace Ralmevik.Core.Utils
{
    public class UserErrorMessageUtils
    {
        /// <summary>
        /// Static, so the instance assigned by any constructor call is shared by every instance of
        /// this class.
        /// </summary>
        static ApplicationManager appManager;
        /// <summary>
        /// Static switch shared across the process; while it is false, GetErrorUserMessage returns
        /// an empty string without any lookup.
        /// </summary>
        public static bool showErrorUserMessage;

        public UserErrorMessageUtils()
        {
            appManager = ApplicationManager.GetInstance();
        }

        public string GetErrorUserMessage()
        {
            // Stays empty when the flag is off, and that empty string is what callers receive in
            // that case.
            string messageval = string.Empty;
            if (showErrorUserMessage)
            {
                try
                {
                    messageval = appManager.GetLanguageStringValue("messages.connectionFailed");
                }
                catch (Exception ex)
                {
                    // Clearing the value here makes the finally block below take the fallback path
                    // after a failed lookup.
                    messageval = "";
                    Console.WriteLine(ex.Message);
                }
                finally
                {
                    // Runs both when the lookup threw and when it returned null or empty, so a
                    // missing language key also gets the built-in text.
                    if (String.IsNullOrEmpty(messageval))
                    {
                        // Get current application and its specific language setting
                        var app = appManager.GetApplication();
                        // Stays 0 when the host is none of the three handled application types,
                        // which lands in the default case below.
                        int languageId = 0;

                        // Handle different Office applications
                        if (app is Microsoft.Office.Interop.Word.Application wordApp)
                        {
                            languageId = wordApp.LanguageSettings.get_LanguageID(Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI);
                        }
                        else if (app is Microsoft.Office.Interop.Outlook.Application outlookApp)
                        {
                            languageId = outlookApp.LanguageSettings.get_LanguageID(Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI);
                        }
                        else if (app is Microsoft.Office.Interop.PowerPoint.Application pptApp)
                        {
                            languageId = pptApp.LanguageSettings.get_LanguageID(Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI);
                        }

                        // Matches the UI language ID. For example, a host reporting 1031 yields
                        // the German text, while an unlisted ID such as 0 yields the default
                        // English text.
                        switch (languageId)
                        {
                            case 1033: // English (United States)
                                messageval = "Could not establish connection to StyleGuard server. Please check your internet connection.";
                                break;
                            case 1030: // Danish
                                messageval = "Ingen forbindelse til StyleGuard-serveren. Venligst tjek din internetforbindelse.";
                                break;
                            case 1044: // Norwegian (Bokmål)
                                messageval = "Ingen forbindelse til StyleGuard-server. Vennligst sjekk internettforbindelsen din.";
                                break;
                            case 2068: // Norwegian (Nynorsk)
                                messageval = "Ingen forbindelse til StyleGuard-server. Vennligst sjekk internettforbindelsen din.";
                                break;
                            case 1046: // Portuguese (Brazil)
                                messageval = "Sem conexão com o servidor StyleGuard. Por favor, verifique sua conexão com a internet.";
                                break;
                            case 3082: // Spanish (Spain)
                                messageval = "Sin conexión al servidor StyleGuard. Por favor, verifica tu conexión a Internet.";
                                break;
                            case 1053: // Swedish
                                messageval = "Ingen anslutning till StyleGuard-server. Vänligen kontrollera din internetanslutning.";
                                break;
                            case 1036: // French
                                messageval = "Aucune connexion au serveur StyleGuard. Veuillez vérifier votre connexion Internet.";
                                break;
                            case 1031: // German
                                messageval = "Keine Verbindung zum StyleGuard-Server. Bitte überprüfen Sie Ihre Internetverbindung.";
                                break;
                            case 1040: // Italian
                                messageval = "Nessuna connessione al server StyleGuard. Si prega di controllare la connessione a Internet.";
                                break;
                            default:
                                messageval = "Could not establish connection to StyleGuard servers. Please check your internet connection.";
                                break;
                        }
                    }
                }
            }
            return messageval;
        }

        public string GetNotificationMessage()
        {
            // Title and Content are joined with a newline between them; a null part adds nothing,
            // since string concatenation treats null as empty.
            return NotificationResponse.Title + Environment.NewLine + NotificationResponse.Content;
        }
    }
}
