// Stands in for the Microsoft Graph SDK 1.x-3.x request builders, requests and collection pages that 001 and 006 use:
// deviceAppManagement/mobileApps (add, update, delete, assignments), deviceAppManagement/mobileAppCategories (list, add)
// and groups (list), with paging over @odata.nextLink. Builders only build the v1.0 URLs; requests send them.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    public interface IBaseRequest
    {
        string RequestUrl { get; }
    }

    public class BaseRequestBuilder
    {
        public BaseRequestBuilder(string requestUrl, IBaseClient client)
        {
            RequestUrl = requestUrl;
            Client = client;
        }

        public string RequestUrl { get; }
        protected IBaseClient Client { get; }
    }

    public class BaseRequest : IBaseRequest
    {
        public BaseRequest(string requestUrl, IBaseClient client)
        {
            RequestUrl = requestUrl;
            Client = client;
        }

        public string RequestUrl { get; }
        protected IBaseClient Client { get; }

        protected async Task<T> SendAsync<T>(HttpMethod method, object body)
        {
            var serializer = Client.HttpProvider.Serializer;
            var request = new HttpRequestMessage(method, RequestUrl);
            if (body != null)
            {
                request.Content = new StringContent(serializer.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            await Client.AuthenticationProvider.AuthenticateRequestAsync(request);

            using (var response = await Client.HttpProvider.SendAsync(request))
            {
                var text = response.Content == null ? null : await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    // With no readable "error" object in the body, the code is the status name and
                    // the message is the raw body, unlike the SDK, which reports the code
                    // generalException for an unreadable error response.
                    throw new ServiceException(ReadError(text) ?? new Error { Code = response.StatusCode.ToString(), Message = text }, response.StatusCode);
                }
                return serializer.DeserializeObject<T>(text);
            }
        }

        private static Error ReadError(string text)
        {
            try
            {
                return JObject.Parse(text)["error"]?.ToObject<Error>();
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    public class CollectionResponse<T>
    {
        [JsonProperty("value")]
        public List<T> Value { get; set; }

        [JsonProperty("@odata.nextLink")]
        public string NextLink { get; set; }
    }

    public class CollectionRequest<T> : BaseRequest
    {
        public CollectionRequest(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        public Task<T> AddAsync(T item) => SendAsync<T>(HttpMethod.Post, item);

        protected async Task<TPage> GetPageAsync<TPage, TRequest>(Func<string, TRequest> nextPageRequest)
            where TPage : CollectionPage<T, TRequest>, new()
        {
            var response = await SendAsync<CollectionResponse<T>>(HttpMethod.Get, null);
            var page = new TPage();
            page.AddRange(response.Value ?? new List<T>());
            if (!string.IsNullOrEmpty(response.NextLink))
            {
                page.NextPageRequest = nextPageRequest(response.NextLink);
            }
            return page;
        }
    }

    public class CollectionPage<T, TRequest> : List<T>
    {
        public IList<T> CurrentPage => this;
        public TRequest NextPageRequest { get; internal set; }
    }

    public class CollectionRequestBuilder<T> : BaseRequestBuilder
    {
        public CollectionRequestBuilder(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        /// <summary>
        /// Request here takes no query options, unlike the SDK, whose Request accepts options such
        /// as $filter, $select and $top. The collection request it returns can only AddAsync,
        /// whereas the SDK's mobileApps and assignments collection requests can also list items
        /// with GetAsync.
        /// </summary>
        public CollectionRequest<T> Request() => new CollectionRequest<T>(RequestUrl, Client);
    }

    // deviceAppManagement
    public interface IDeviceAppManagementRequestBuilder
    {
        MobileAppsRequestBuilder MobileApps { get; }
        MobileAppCategoriesRequestBuilder MobileAppCategories { get; }
    }

    public class DeviceAppManagementRequestBuilder : BaseRequestBuilder, IDeviceAppManagementRequestBuilder
    {
        public DeviceAppManagementRequestBuilder(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        public MobileAppsRequestBuilder MobileApps => new MobileAppsRequestBuilder(RequestUrl + "/mobileApps", Client);
        public MobileAppCategoriesRequestBuilder MobileAppCategories => new MobileAppCategoriesRequestBuilder(RequestUrl + "/mobileAppCategories", Client);
    }

    // deviceAppManagement/mobileApps and mobileApps/{id}
    public class MobileAppsRequestBuilder : CollectionRequestBuilder<MobileApp>
    {
        public MobileAppsRequestBuilder(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        public MobileAppRequestBuilder this[string id] => new MobileAppRequestBuilder(RequestUrl + "/" + id, Client);
    }

    public class MobileAppRequestBuilder : BaseRequestBuilder
    {
        public MobileAppRequestBuilder(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        public MobileAppRequest Request() => new MobileAppRequest(RequestUrl, Client);
        public CollectionRequestBuilder<MobileAppAssignment> Assignments => new CollectionRequestBuilder<MobileAppAssignment>(RequestUrl + "/assignments", Client);
    }

    public class MobileAppRequest : BaseRequest
    {
        public MobileAppRequest(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        public Task DeleteAsync() => SendAsync<object>(HttpMethod.Delete, null);
        public Task<MobileApp> UpdateAsync(MobileApp mobileAppToUpdate) => SendAsync<MobileApp>(new HttpMethod("PATCH"), mobileAppToUpdate);
    }

    // deviceAppManagement/mobileAppCategories
    public interface IDeviceAppManagementMobileAppCategoriesCollectionRequest : IBaseRequest
    {
        Task<IDeviceAppManagementMobileAppCategoriesCollectionPage> GetAsync();
        Task<MobileAppCategory> AddAsync(MobileAppCategory mobileAppCategory);
    }

    public interface IDeviceAppManagementMobileAppCategoriesCollectionPage : IList<MobileAppCategory>
    {
        IList<MobileAppCategory> CurrentPage { get; }
        IDeviceAppManagementMobileAppCategoriesCollectionRequest NextPageRequest { get; }
    }

    public class MobileAppCategoriesRequestBuilder : BaseRequestBuilder
    {
        public MobileAppCategoriesRequestBuilder(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        public IDeviceAppManagementMobileAppCategoriesCollectionRequest Request() => new MobileAppCategoriesCollectionRequest(RequestUrl, Client);
    }

    internal class MobileAppCategoriesCollectionRequest : CollectionRequest<MobileAppCategory>, IDeviceAppManagementMobileAppCategoriesCollectionRequest
    {
        public MobileAppCategoriesCollectionRequest(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        public async Task<IDeviceAppManagementMobileAppCategoriesCollectionPage> GetAsync() =>
            await GetPageAsync<MobileAppCategoriesCollectionPage, IDeviceAppManagementMobileAppCategoriesCollectionRequest>(
                next => new MobileAppCategoriesCollectionRequest(next, Client));
    }

    internal class MobileAppCategoriesCollectionPage : CollectionPage<MobileAppCategory, IDeviceAppManagementMobileAppCategoriesCollectionRequest>, IDeviceAppManagementMobileAppCategoriesCollectionPage
    {
    }

    // groups
    public interface IGraphServiceGroupsCollectionRequest : IBaseRequest
    {
        Task<IGraphServiceGroupsCollectionPage> GetAsync();
    }

    public interface IGraphServiceGroupsCollectionPage : IList<Group>
    {
        IList<Group> CurrentPage { get; }
        IGraphServiceGroupsCollectionRequest NextPageRequest { get; }
    }

    public class GroupsRequestBuilder : BaseRequestBuilder
    {
        public GroupsRequestBuilder(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        public IGraphServiceGroupsCollectionRequest Request() => new GroupsCollectionRequest(RequestUrl, Client);
    }

    internal class GroupsCollectionRequest : CollectionRequest<Group>, IGraphServiceGroupsCollectionRequest
    {
        public GroupsCollectionRequest(string requestUrl, IBaseClient client) : base(requestUrl, client)
        {
        }

        public async Task<IGraphServiceGroupsCollectionPage> GetAsync() =>
            await GetPageAsync<GroupsCollectionPage, IGraphServiceGroupsCollectionRequest>(next => new GroupsCollectionRequest(next, Client));
    }

    internal class GroupsCollectionPage : CollectionPage<Group, IGraphServiceGroupsCollectionRequest>, IGraphServiceGroupsCollectionPage
    {
    }
}
