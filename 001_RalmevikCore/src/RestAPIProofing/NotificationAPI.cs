/*
 * Asks the server for a version notification and keeps the result in a shared static field. The
 * GET URL is built from the default server address, a notification path and a query string made
 * from the parent app id, the extension version and type id 1. The request has a ten-second
 * timeout, and both the request and the response are logged through HttpLoggingUtils. A successful
 * reply whose first entry has non-empty Content is stored in NotificationResponse. Any failure in
 * sending, reading or parsing leaves the field null.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Ralmevik.Core.Manager;
using Ralmevik.Core.RestAPIProofing.NotificationAPIProperties;
using Ralmevik.Core.Resources;
using Ralmevik.Core.Utils;
using Newtonsoft.Json;

namespace Ralmevik.Core.RestAPIProofing
{
    class NotificationAPI
    {
        /// <summary>
        /// Static, so every instance shares one result; each check that reaches the request either
        /// sets it to a notification or resets it to null.
        /// </summary>
        public static NotificationAPIModelResponse NotificationResponse = null;

        private static readonly ILog logger = LogManager.GetLogger(typeof(NotificationAPI));
        private ApplicationManager appManager;

        public NotificationAPI(ApplicationManager applicationManager)
        {
            appManager = applicationManager;
        }

        public async Task CheckForUpdatedVersionAsync()
        {
            using (HttpClient client = new HttpClient())
            {
                // When this limit runs out, HttpClient raises TaskCanceledException, which the
                // first catch below handles.
                client.Timeout = TimeSpan.FromSeconds(10);

                string baseurl = PelrilorSettingsUtils.GetDefaultServerAddress();
                string url = baseurl + URLResource.SG_VERSION_NOTIFICATION_URL;

                object applicationObject = appManager.GetApplication();

                var apiModel = new NotificationAPIModel
                {
                    ParentAppId = appManager.GetParentAppId(),
                    ExtensionVersion = appManager.GetStyleGuardProVersion(),
                    TypeId = 1
                };
                // The query is joined to the URL with no separator added here, so any separator
                // has to come from the resource path or from ToQueryString.
                string query = apiModel.ToQueryString();
                string query_string = url + query;

                try
                {
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, query_string))
                    {
                        await HttpLoggingUtils.LogRequestAsync(logger, nameof(CheckForUpdatedVersionAsync), request)
                                              .ConfigureAwait(false);

                        using (HttpResponseMessage httpResponseMessage = await client.SendAsync(request).ConfigureAwait(false))
                        {
                            // The body is read and logged before the status check, so failed
                            // responses are logged as well.
                            string content = await HttpLoggingUtils.ReadAndLogResponseAsync(logger,
                                                                                            nameof(CheckForUpdatedVersionAsync),
                                                                                            request,
                                                                                            httpResponseMessage)
                                                                   .ConfigureAwait(false);

                            if (httpResponseMessage.IsSuccessStatusCode)
                            {
                                var securityNotificationData = JsonConvert.DeserializeObject<List<NotificationAPIModelResponse>>(content);
                                // Only the first element counts; an empty list or empty Content
                                // falls through to the reset at the end.
                                if (securityNotificationData.Count > 0 && !string.IsNullOrEmpty(securityNotificationData[0].Content))
                                {
                                    NotificationResponse = securityNotificationData[0];
                                    return;
                                }
                            }
                        }
                    } 
                }
                catch (TaskCanceledException ex)
                {
                    // A timeout is logged first and then reported to the settings failure handler.
                    logger.Error("HTTP request timed out.", ex);
                    PelrilorSettingsUtils.HandleServiceRequestFailure();
                }
                catch (HttpRequestException ex)
                {
                    // Transport failures go to the same failure handler and are logged with the
                    // class and method names.
                    PelrilorSettingsUtils.HandleServiceRequestFailure();
                    logger.Error("Class:" + MethodBase.GetCurrentMethod().DeclaringType?.Name +
                                 ">Method" + MethodBase.GetCurrentMethod().Name +
                                 ">Error:" + ex.Message);
                }
                catch (Exception ex)
                {
                    // Any other error, such as malformed JSON, is only logged, and the failure
                    // handler is not called.
                    logger.Error(ex.Message);
                }
                // Every path except the early return reaches this line, so a notice left by an
                // earlier check does not survive a failed or empty one.
                NotificationResponse = null;
            }
        }
    }
}
