namespace Weltenex.Saas.TenantOssFiles;

/// <summary>
/// The storage bucket a file goes to.
/// </summary>
public enum PartitionType
{
    Private,
    PublicRead
}
