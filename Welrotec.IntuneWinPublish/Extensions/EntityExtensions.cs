/*
 * Extension helpers for Graph entities and this project's response and app types. They cover typed
 * casts that reject null first, turning a created entity into a success or error response, and
 * paging through mobile app category collections. GetAllRecordsAsync takes the first page already
 * in hand, and LoadRemainingRecords then follows NextPageRequest links until none is left.
 * ConvertToDictionary turns the collected categories into an id-to-name lookup.
 */
using System;
using System.Collections.Generic;
using Microsoft.Graph;
using System.Threading.Tasks;
using System.Linq;

namespace Welrotec.IntuneWinPublish.Extensions
{
    public static class EntityExtensions
    {
        /// <summary>
        /// Null throws ArgumentNullException; otherwise this is a direct cast, which throws
        /// InvalidCastException if the runtime type is not T.
        /// </summary>
        public static T Cast<T>(this Response response) where T : Response
        {
            response.ThrowIfNull("Response");
            return (T)response;
        }

        public static T Cast<T>(this IntuneMobileApp mobileApp) where T : IntuneMobileApp
        {
            mobileApp.ThrowIfNull("IntuneMobileApp");
            return (T)mobileApp;
        }

        public static T Cast<T>(this MobileApp mobileApp) where T : MobileApp
        {
            mobileApp.ThrowIfNull(nameof(MobileApp));
            return (T)mobileApp;
        }

        /// <summary>
        /// A null entity means creation produced nothing, so it becomes an error response;
        /// otherwise the new entity's Id is carried in the success response.
        /// </summary>
        public static Response ToCreateResponse(this Entity entity)
        {
            return entity == null ? PublishAppResponse.ErrorResponse("Null entity.") : PublishAppResponse.SuccessResponse(entity.Id);
        }
        public static async Task<IEnumerable<MobileAppCategory>> GetAllRecordsAsync(this IDeviceAppManagementMobileAppCategoriesCollectionPage page)
        {
            var allCategories = new List<MobileAppCategory>();
            if (page.CurrentPage != null)
            {
                allCategories.AddRange(page.CurrentPage);
            }
            // The first page's records are added before any further request, so the result keeps
            // the server's paging order.
            await LoadRemainingRecords(page.NextPageRequest, allCategories);
            return allCategories;
        }
        /// <summary>
        /// Adds to the list passed in, fetching one page per loop and stopping when a returned page
        /// has no NextPageRequest. A failing GetAsync propagates, so the caller never returns a
        /// partial list.
        /// </summary>
        static async Task LoadRemainingRecords(IDeviceAppManagementMobileAppCategoriesCollectionRequest request, List<MobileAppCategory> categories)
        {
            while (request != null)
            {
                var resultPage = await request.GetAsync();
                if (resultPage.CurrentPage != null)
                {
                    categories.AddRange(resultPage.CurrentPage);
                }
                if (resultPage.NextPageRequest != null)
                {
                    request = resultPage.NextPageRequest;
                }
                else
                {
                    request = null;
                }
            }
        }

        public static IDictionary<string, string> ConvertToDictionary(this IEnumerable<MobileAppCategory> appCategories)
        {
            // ToDictionary throws ArgumentException when two categories share an Id, and
            // ArgumentNullException on a null Id.
            return appCategories.ToDictionary(cat => cat.Id, cat=>cat.DisplayName);
        }
    }
}
