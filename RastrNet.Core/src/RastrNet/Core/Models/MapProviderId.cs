/*
 * Nine providers numbered one to nine, so the default value of this enum matches no named member.
 */
namespace RastrNet.Core.Models
{
    public enum MapProviderId   // 0 не используется
    {
        NspdEgrn = 1,
        NspdBase,
        FgislkForest,
        FgislkBase,
        GoogleHybrid,
        YandexSat,
        YandexMap,
        YandexMapRu,
        GoogleHybridEn
    }
}
