/*
 * Looks up, creates and attaches Intune app categories through the Graph client. Lookups load the
 * full category list and match names without regard to case, and the attach step resolves the name
 * to an id before posting a reference to it. Errors are logged through the message context and
 * then rethrown wrapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Welrotec.IntuneWinPublish.Extensions;
using Welrotec.IntuneWinPublish.GraphApi;
using Microsoft.Graph;

namespace Welrotec.IntuneWinPublish.Lob
{
    public class AppCategoryPublishClient
    {
        private readonly IGraphServiceClient _client;
        private readonly MessageContext _messageContext;

        public AppCategoryPublishClient(IGraphServiceClient client, MessageContext messageContext)
        {
            _client = client;
            _messageContext = messageContext;
        }

        public async Task<IEnumerable<MobileAppCategory>> GetAllAppCategoriesAsync()
        {
            // Gets the first page of categories; GetAllRecordsAsync then gathers the records of
            // all pages.
            var page = await _client.DeviceAppManagement.MobileAppCategories.Request().GetAsync();

            return await page.GetAllRecordsAsync();
        }

        public bool IsAppCategoryExists(string appCategory)
        {
            // Blocks on a fresh fetch of every category each time it is called; nothing is cached
            // between calls.
            var appCategoryList = AsyncExecutor.RunSync(() => GetAllAppCategoriesAsync()).ConvertToDictionary();

            return appCategoryList.Where(x => x.Value.Equals(appCategory, StringComparison.OrdinalIgnoreCase)).Count() > 0;
        }

        public MobileAppCategory GetMobileAppCategory(string appCategory)
        {
            var appCategoryList = AsyncExecutor.RunSync(() => GetAllAppCategoriesAsync()).ConvertToDictionary();

            // When no name matches, FirstOrDefault returns a default pair, so the returned
            // category has a null Id and a null DisplayName.
            var keyValue = appCategoryList.Where(x => x.Value.Equals(appCategory, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

            return new MobileAppCategory() { Id = keyValue.Key, DisplayName = keyValue.Value };
        }

        /// <summary>
        /// Creates a category with only a display name; any failure is logged and rethrown with the
        /// original as its inner exception.
        /// </summary>
        internal async Task AddCategoryAsync(string appCategory)
        {
            try
            {
                await _client.DeviceAppManagement.MobileAppCategories.Request()
                    .AddAsync(new MobileAppCategory { DisplayName = appCategory });
            }
            catch (Exception ex)
            {
                Log("Error occured while adding app category: \"" + appCategory + "\"");

                throw new Exception("Error occured while adding app category: \"" + appCategory + "\"", ex);
            }
        }

        internal async Task AddApplicationCategoryAsync(GraphApiUriBuilder uriBuilder, string mobileAppId, string appCategory)
        {
            MobileAppCategory mobileAppCategory = null;

            try
            {
                // The lookup sits inside the try block, so its failures are also logged and
                // wrapped with the category name.
                mobileAppCategory = GetMobileAppCategory(appCategory);
                var content = "{'@odata.id': '" + uriBuilder.BuildCategoryUri(mobileAppCategory.Id) + "'}";

                await _client.PostJsonAsync<Entity>(uriBuilder.BuildAddAppCategoryUri(mobileAppId), content);
            }
            catch (Exception ex)
            {
                Log(string.Format("Error occured while adding app category: {0}", appCategory));
                throw new Exception(string.Format("Error occured while adding app category: {0}", appCategory), ex);
            }
        }

        protected void Log(string text)
        {
            _messageContext.PostMessage(text);
        }
    }
}
