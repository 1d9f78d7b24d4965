// Stands in for the Microsoft Graph SDK 1.x-3.x client plumbing: IBaseClient, IGraphServiceClient, GraphServiceClient,
// the authentication provider, the HTTP provider (HttpClient) and the JSON serializer (Newtonsoft).
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public delegate Task AuthenticateRequestAsyncDelegate(HttpRequestMessage request);

    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        private readonly AuthenticateRequestAsyncDelegate _authenticate;

        public DelegateAuthenticationProvider(AuthenticateRequestAsyncDelegate authenticateRequestAsyncDelegate)
        {
            _authenticate = authenticateRequestAsyncDelegate;
        }

        public Task AuthenticateRequestAsync(HttpRequestMessage request) => _authenticate(request);
    }

    public interface ISerializer
    {
        T DeserializeObject<T>(string inputString);
        string SerializeObject(object serializeableObject);
    }

    public class Serializer : ISerializer
    {
        // Names, enums and @odata.type come from the attributes on the model classes.
        public T DeserializeObject<T>(string inputString) =>
            string.IsNullOrEmpty(inputString) ? default : JsonConvert.DeserializeObject<T>(inputString);

        public string SerializeObject(object serializeableObject) => JsonConvert.SerializeObject(serializeableObject);
    }

    public interface IHttpProvider
    {
        ISerializer Serializer { get; }
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request);
    }

    public class HttpProvider : IHttpProvider
    {
        private static readonly HttpClient Client = new HttpClient();

        public ISerializer Serializer { get; } = new Serializer();

        /// <summary>
        /// Returns the response whatever its status code, unlike the SDK's HttpProvider.SendAsync,
        /// which throws ServiceException itself for a non-success status.
        /// </summary>
        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request) => Client.SendAsync(request);
    }

    public interface IBaseClient
    {
        string BaseUrl { get; }
        IAuthenticationProvider AuthenticationProvider { get; }
        IHttpProvider HttpProvider { get; }
    }

    public interface IGraphServiceClient : IBaseClient
    {
        IDeviceAppManagementRequestBuilder DeviceAppManagement { get; }
        GroupsRequestBuilder Groups { get; }
    }

    public class GraphServiceClient : IGraphServiceClient
    {
        public GraphServiceClient(string baseUrl, IAuthenticationProvider authenticationProvider, IHttpProvider httpProvider = null)
        {
            // A null baseUrl throws NullReferenceException here and an empty one is kept, unlike
            // the SDK's BaseClient, which throws ServiceException for a null or empty base URL.
            BaseUrl = baseUrl.TrimEnd('/');
            AuthenticationProvider = authenticationProvider;
            HttpProvider = httpProvider ?? new HttpProvider();
        }

        public string BaseUrl { get; }
        public IAuthenticationProvider AuthenticationProvider { get; }
        public IHttpProvider HttpProvider { get; }

        public IDeviceAppManagementRequestBuilder DeviceAppManagement => new DeviceAppManagementRequestBuilder(BaseUrl + "/deviceAppManagement", this);
        public GroupsRequestBuilder Groups => new GroupsRequestBuilder(BaseUrl + "/groups", this);
    }
}
