/*
 * Maps a send request to the stored notification entity while leaving the full-audit fields
 * unmapped. It then maps that entity to the default and WeChat event messages, copying its
 * TenantId into TargetTenantId.
 */
using AutoMapper;
using Weltenex.Saas.Share;
using Volo.Abp.AutoMapper;

namespace Weltenex.Saas.UserNotifications;

public class UserNotificationAutoMapperProfile : Profile
{
    public UserNotificationAutoMapperProfile()
    {
        CreateMap<SendUserNotificationDo, UserNotifyItem>()
            .IgnoreFullAuditedObjectProperties();

        CreateMap<UserNotifyItem, SendDefaultNotificationEto>()
            .ForMember(s => s.TargetTenantId, opt => opt.MapFrom(u => u.TenantId));
        CreateMap<UserNotifyItem, SendWechatNotificationEto>()
            .ForMember(s => s.TargetTenantId, opt => opt.MapFrom(u => u.TenantId));
    }
}
