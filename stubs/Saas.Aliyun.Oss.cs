// Stand-in for the maker's Saas.Aliyun.Oss module (object storage; not available here): each bucket is a folder
// under the setting Oss:Folder, the clients are named under Oss:Clients, and URLs and upload policies are
// signed with the setting Oss:Secret.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Saas.Aliyun.Oss.Client;
using Saas.Aliyun.Oss.Dtos;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Saas.Aliyun.Oss.Dtos
{
    public class PresignedDto
    {
        public string Key { get; set; } = "";
        public DateTime ExpireDate { get; set; }
    }

    public class PostPolicyDto
    {
        public string Key { get; set; } = "";
        public long FileSize { get; set; }
        public string? CallbackJson { get; set; }
        public Dictionary<string, string> UserMetadata { get; } = new();
    }

    public class PolicyTokenDto
    {
        public string Key { get; set; } = "";

        /// <summary>
        /// Base64 of the JSON policy: its expiry and the conditions on key, size and metadata.
        /// </summary>
        public string Policy { get; set; } = "";
        public string Signature { get; set; } = "";

        /// <summary>
        /// Base64 of the JSON callback whose callbackBody the storage posts back after the upload.
        /// </summary>
        public string Callback { get; set; } = "";
    }
}

namespace Saas.Aliyun.Oss.Client
{
    public interface IOssClient
    {
        string Bucket { get; }
        string BucketType { get; }
        long GetFilesSizerAsync(string prefix);
        void DeleteObject(string key);
        Uri GetObjectPresignedUri(PresignedDto presigned);
        PolicyTokenDto PostFilePolicy(PostPolicyDto postPolicy);
    }

    public class LocalFolderOssClient : IOssClient
    {
        private readonly string _folder;
        private readonly string _secret;

        public LocalFolderOssClient(string bucket, string bucketType, string rootFolder, string secret)
        {
            Bucket = bucket;
            BucketType = bucketType;
            _folder = Path.GetFullPath(Path.Combine(rootFolder, bucket));
            _secret = secret;
        }

        public string Bucket { get; }
        public string BucketType { get; }

        private string PathOf(string key) => Path.Combine(_folder, key);

        private string Sign(string text) => Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(_secret), Encoding.UTF8.GetBytes(text)));

        private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        public long GetFilesSizerAsync(string prefix)
        {
            return Directory.Exists(_folder)
                ? new DirectoryInfo(_folder).EnumerateFiles("*", SearchOption.AllDirectories)
                    .Where(f => Path.GetRelativePath(_folder, f.FullName).Replace('\\', '/').StartsWith(prefix))
                    .Sum(f => f.Length)
                : 0;
        }

        // Like storage, deleting a key with no object behind it succeeds.
        public void DeleteObject(string key)
        {
            if (File.Exists(PathOf(key)))
            {
                File.Delete(PathOf(key));
            }
        }

        public Uri GetObjectPresignedUri(PresignedDto presigned)
        {
            var expires = new DateTimeOffset(presigned.ExpireDate).ToUnixTimeSeconds();
            var signature = Uri.EscapeDataString(Sign($"GET\n{expires}\n/{Bucket}/{presigned.Key}"));
            return new Uri($"{new Uri(PathOf(presigned.Key)).AbsoluteUri}?Expires={expires}&Signature={signature}");
        }

        public PolicyTokenDto PostFilePolicy(PostPolicyDto postPolicy)
        {
            var conditions = new List<object[]> { new object[] { "eq", "$key", postPolicy.Key }, new object[] { "content-length-range", 0, postPolicy.FileSize } };
            conditions.AddRange(postPolicy.UserMetadata.Select(m => new object[] { "eq", "$x-oss-meta-" + m.Key.ToLowerInvariant(), m.Value }));
            var policy = Base64(JsonConvert.SerializeObject(new { expiration = DateTime.UtcNow.AddHours(1).ToString("o"), conditions }));
            // The callback JSON comes with its quotes escaped, to stand as a string inside this one.
            var callback = Base64("{\"callbackBody\":\"" + postPolicy.CallbackJson + "\",\"callbackBodyType\":\"application/json\"}");
            return new PolicyTokenDto { Key = postPolicy.Key, Policy = policy, Signature = Sign(policy), Callback = callback };
        }
    }
}

namespace Saas.Aliyun.Oss
{
    public class SaasAliyunOssModule : AbpModule
    {
    }

    public interface IOssClientFactory
    {
        IOssClient GetOssClient(string name);
        Task<IOssClient> GetOssClientAsync(string name);
    }

    public class OssClientFactory : IOssClientFactory, ITransientDependency
    {
        private readonly IConfiguration _configuration;

        public OssClientFactory(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// The client named under Oss:Clients, with its Bucket and BucketType.
        /// </summary>
        public IOssClient GetOssClient(string name)
        {
            var client = _configuration.GetSection($"Oss:Clients:{name}");
            if (!client.Exists())
            {
                throw new AbpException($"No object storage client is named {name}.");
            }
            return new LocalFolderOssClient(client["Bucket"]!, client["BucketType"]!, _configuration["Oss:Folder"]!, _configuration["Oss:Secret"]!);
        }

        public Task<IOssClient> GetOssClientAsync(string name)
        {
            return Task.FromResult(GetOssClient(name));
        }
    }
}
