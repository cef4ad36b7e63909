/*
 * Registers AutoMapper maps both ways between TenantOssFile and its TenantOssFileDo subclass.
 */
using AutoMapper;

namespace Weltenex.Saas.TenantOssFiles.Dos;

public class TenantOssFileManagerAutoMapperProfile: Profile
{
    public TenantOssFileManagerAutoMapperProfile()
    {
        CreateMap<TenantOssFileDo, TenantOssFile>();
        CreateMap<TenantOssFile, TenantOssFileDo>();
    }
}
