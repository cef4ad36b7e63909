/*
 * Manages tenant file records and their objects in Aliyun OSS storage. Creating a file assigns the
 * record to the current tenant, derives an object key from the tenant and the record Id, and signs
 * a POST upload policy whose callback carries the tenant and file Id. Folders are stored only as
 * records, with no key or policy. Storage clients come from a factory by name: the partition enum
 * picks the client when signing, and the stored bucket-type string picks it when deleting or
 * building download URLs. Object keys and size totals share the prefix "Tenant/{tenantId}/" for a
 * tenant or "Host/" for the host.
 */
using Saas.Aliyun.Oss;
using Saas.Aliyun.Oss.Client;
using Saas.Aliyun.Oss.Dtos;
using System;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;

namespace Weltenex.Saas.TenantOssFiles;

public class TenantOssFileManager : DomainService, ITenantOssFileManager
{
    protected IDataFilter _dataFilter => LazyServiceProvider.LazyGetRequiredService<IDataFilter>();
    /// <summary>
    /// 对象映射器
    /// </summary>
    protected IObjectMapper _objectMapper => LazyServiceProvider.LazyGetRequiredService<IObjectMapper>();
    protected IRepository<TenantOssFile, Guid> _repository => LazyServiceProvider.LazyGetRequiredService<IRepository<TenantOssFile, Guid>>();
    protected IOssClientFactory _ossClientFactory => LazyServiceProvider.LazyGetRequiredService<IOssClientFactory>();
    /// <summary>
    /// Only the Path of a file record changes, and folders are refused. The result is a Do mapped
    /// from the entity, so it carries no upload policy.
    /// </summary>
    public virtual async Task<TenantOssFileDo> MoveAsync(Guid id,string path)
    {
        var entity = await _repository.GetAsync(id);
        if (entity.IsDir) throw new Exception("不可移动文件夹！");
        if (entity == null) throw new Exception("文件不存在!");
        entity.Path = path;
        return _objectMapper.Map<TenantOssFile,TenantOssFileDo>(entity);
    }
    
    /// <summary>
    /// 获取当前租户(或主租户）的文件总大小
    /// </summary>
    /// <returns></returns>
    public virtual long GetSumTenantFilesSize()
    {
        // Uses the same prefix scheme as BuildOssKey, so the total covers the keys built there for
        // the current tenant. The trailing slash keeps the prefix on a path boundary.
        var ossKeyPrefix = new StringBuilder();
        //以租户Id作为文件路径前缀

        if (CurrentTenant.Id.HasValue)
        {
            ossKeyPrefix.Append("Tenant");
            ossKeyPrefix.Append("/");
            ossKeyPrefix.Append(CurrentTenant.Id.ToString());
            ossKeyPrefix.Append("/");
        }
        else
        {
            ossKeyPrefix.Append("Host");
            ossKeyPrefix.Append("/");
        }

        // Only the client named "Default" is queried here.
        var ossClient = _ossClientFactory.GetOssClient("Default");

        return ossClient.GetFilesSizerAsync(ossKeyPrefix.ToString());
    }


    /// <summary>
    /// 构建下载url
    /// </summary>
    /// <param name="ossKey"></param>
    /// <param name="expireDate"></param>
    /// <param name="ossBucketType"></param>
    /// <returns></returns>
    public virtual string BuildDownUrl(string ossKey, DateTime expireDate, string ossBucketType = "private")
    {
        // Blocks the calling thread until the async version completes.
        return BuildDownUrlAsync(ossKey, expireDate, ossBucketType).GetAwaiter().GetResult();
    }

    /// <summary>
    /// 构建下载url
    /// </summary>
    /// <param name="ossKey"></param>
    /// <param name="expireDate"></param>
    /// <param name="ossBucketType"></param>
    /// <returns></returns>
    public virtual async Task<string> BuildDownUrlAsync(string ossKey, DateTime expireDate, string ossBucketType = "private")
    {
        var ossClient = await GetOssClientAsync(ossBucketType);
        // The presigned URI for the key stays valid until expireDate.
        var url = ossClient.GetObjectPresignedUri(new PresignedDto() { Key = ossKey,ExpireDate = expireDate});
        return url.ToString();
    }

    [UnitOfWork]
    public virtual async Task DeleteAsync(Guid id)
    {
        var entity = await _repository.GetAsync(id);
        if (entity == null)return;
        //如果是文件类型
        if (!entity.IsDir)
        {
            // Folders have no stored object, so only file records trigger an object delete, using
            // the client for the bucket type recorded at signing. The object is removed before the
            // record, so if the record delete fails, the record still points to an object that is
            // gone.
            var ossClient = await GetOssClientAsync(entity.OssBucketType);
            ossClient.DeleteObject(entity.OssKey);
        }
        // Contents of a folder are not touched here. As a full-audited entity, the record goes
        // through ABP soft delete.
        await _repository.DeleteAsync(entity);
    }


    [UnitOfWork]
    public virtual async Task<TenantOssFileDo> UpdateAsync(TenantOssFileDo entityDo)
    {
        // The key must exist before signing, because the policy's Key is read from OssKey.
        // BuildOssKey contains no await, so it finishes before returning.
        BuildOssKey(entityDo);
        // Signing before the update sets OssBucket and OssBucketType, so the saved record points
        // where the upload goes.
        BuildSignature(entityDo);
        await _repository.UpdateAsync(entityDo);
        return entityDo;
    }

    /// <summary>
    /// 创建
    /// </summary>
    /// <param name="entityDo"></param>
    /// <returns></returns>
    [UnitOfWork]
    public virtual async Task<TenantOssFileDo> CreateAsync(TenantOssFileDo entityDo)
    {
        // The tenant always comes from the ambient context, overriding any TenantId the caller
        // sent.
        entityDo.TenantId = CurrentTenant.Id;
        var entity = _objectMapper.Map<TenantOssFileDo, TenantOssFile>(entityDo);
        await _repository.InsertAsync(entity);
        // BuildOssKey runs after the insert and embeds the entity's Id in the key.
        BuildOssKey(entity);
        // Copies the entity state, now including OssKey, back into the caller's Do so the
        // signature is built from it.
        _objectMapper.Map<TenantOssFile, TenantOssFileDo>(entity, entityDo);
        BuildSignature(entityDo);
        //保存前从返回到页面的数据中获取OssBucket名称和类型并且赋值给实体
        entity.OssBucket = entityDo.OssBucket;
        entity.OssBucketType = entityDo.OssBucketType;

        if (!string.IsNullOrEmpty(entityDo.PolicyRequest.Callback))
        {
        }

        return entityDo;
    }

    [UnitOfWork]
    public virtual async Task<TenantOssFileDo> CreateDicAsync(TenantOssFileDo entityDo)
    {
        entityDo.TenantId = CurrentTenant.Id;
        // IsDir is forced, so the record is a folder and gets no key or upload policy.
        entityDo.IsDir = true;
        var entity = _objectMapper.Map<TenantOssFileDo, TenantOssFile>(entityDo);
        // autoSave writes the row at once, and mapping back returns its stored state to the
        // caller.
        await _repository.InsertAsync(entity, true);
        _objectMapper.Map<TenantOssFile, TenantOssFileDo>(entity,entityDo);
        return entityDo;
    }
    
    /// <summary>
    /// 构建签名 上传策略
    /// </summary>
    /// <param name="entity"></param>
    protected virtual TenantOssFileDo BuildSignature(TenantOssFileDo entityDo)
    {
        // The callback JSON carries only this record's TenantId and Id.
        var callbackJson = BuildCallbackJson(entityDo);
        var postPolicy = new PostPolicyDto()
        {
            Key = entityDo.OssKey,
            FileSize = entityDo.Size,
            CallbackJson = callbackJson
        };
        // 添加"Tenant"租户元数据
        if(CurrentTenant.Id.HasValue) postPolicy.UserMetadata.Add("Tenant",CurrentTenant.Id.Value.ToString());
        // The client is chosen by PartitionType. Its bucket name and type are written back so that
        // the stored record matches the client that signed the policy.
        var ossClient = GetOssClient(entityDo.PartitionType);
        var policy = ossClient.PostFilePolicy(postPolicy);

        entityDo.OssBucket = ossClient.Bucket;
        entityDo.OssBucketType = ossClient.BucketType;
        
        
        entityDo.PolicyRequest = policy;
        return entityDo;
    }


    /// <summary>
    /// 构建回调callback
    /// </summary>
    /// <param name="baseEntity"></param>
    /// <returns></returns>
    protected virtual string BuildCallbackJson(TenantOssFile entity)
    {
        var callback = new OssCallBackModel();
        callback.TenantId = entity.TenantId;
        callback.FileId = entity.Id;
        var callbackJson = JsonConvert.SerializeObject(callback);
        //JSON中使用双引号会出现转移符合需要将其替换 \" 表示字符，\"\"""" 表示基本类型
        callbackJson = callbackJson.Replace("\"", "\\\"");
        return callbackJson;
    }

    /// <summary>
    /// 构建OssKey
    /// </summary>
    /// <param name="entityDo"></param>
    protected virtual async void BuildOssKey(TenantOssFile entity)
    {
        // Keys look like "Tenant/{tenantId}/{fileId}" for a tenant and "Host/{fileId}" for the
        // host, with each Guid in its default hyphenated form.
        var sb = new StringBuilder();
        //以租户Id作为文件路径前缀
        if (CurrentTenant.Id.HasValue)
        {
            sb.Append("Tenant");
            sb.Append("/");
            sb.Append(CurrentTenant.Id.Value);
            sb.Append("/");
        }
        else
        {
            sb.Append("Host");
            sb.Append("/");
        }
        sb.Append(entity.Id);
        entity.OssKey = sb.ToString();
    }

    /// <summary>
    /// 文件完成
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [UnitOfWork]
    public virtual async Task FileReadyAsync(Guid id)
    {
        // A record that is visible through the normal filters needs nothing, so the method returns
        // early. Otherwise it searches again with the soft-delete filter off and clears IsDeleted.
        // A record that is missing even then causes an exception.
        var entity = await _repository.FirstOrDefaultAsync(u=>u.Id == id);
        if (entity != null)return;
        using (_dataFilter.Disable<ISoftDelete>())
        {
            entity = await _repository.FirstOrDefaultAsync(u => u.Id == id);
            if (entity == null) throw new Exception("无此文件数据!");
            entity.IsDeleted = false;
            await _repository.UpdateAsync(entity);
        }
    }
    /// <summary>
    /// 获取对应分区的Oss客户端
    /// </summary>
    /// <param name="partitionType"></param>
    /// <returns></returns>
    protected virtual async Task<IOssClient> GetOssClientAsync(string partitionType)
    {
        // Serves the strings kept in OssBucketType: "private" maps to "Default", and any other
        // value is used as a client name. BuildSignature stores the client's BucketType there and
        // DeleteAsync passes it here, so that value must be "private" or a name the factory knows.
        switch (partitionType)
        {
            case "private":
                return await _ossClientFactory.GetOssClientAsync("Default");
            default:
                return await _ossClientFactory.GetOssClientAsync(partitionType);
        }
    }
    /// <summary>
    /// 获取对应分区的Oss客户端
    /// </summary>
    /// <param name="partitionType"></param>
    /// <returns></returns>
    protected virtual IOssClient GetOssClient(PartitionType partitionType)
    {
        // Blocks on the async enum overload.
        return GetOssClientAsync(partitionType).GetAwaiter().GetResult();
    }
    /// <summary>
    /// 获取对应分区的Oss客户端
    /// </summary>
    /// <param name="partitionType"></param>
    /// <returns></returns>
    protected virtual async Task<IOssClient> GetOssClientAsync(PartitionType partitionType)
    {
        // Private and any unlisted value use "Default"; only PublicRead uses "public-read".
        switch (partitionType)
        {
            case PartitionType.Private:
                return await _ossClientFactory.GetOssClientAsync("Default");
            case PartitionType.PublicRead:
                return await _ossClientFactory.GetOssClientAsync("public-read");

            default:
                return await _ossClientFactory.GetOssClientAsync("Default");
        }
    }
}
