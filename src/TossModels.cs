/*
 * Plain data shapes with public fields that start as empty strings, zero, false or an empty array,
 * so none begin null.
 */
namespace ThreadsWriter
{
    public sealed class TossPopularItem { public int rank; public string id = "", name = "", image = "", productUrl = "", salePrice = "", regularPrice = "", discount = "", checkedAt = "", unitPrice = "", unitPriceSource = ""; public bool soldOut; public long reviewCount; }
    public sealed class TossPopularPage { public bool hasNext; public string nextCursor = "", checkedAt = ""; public TossPopularItem[] items = new TossPopularItem[0]; }
    public sealed class TossCategory { public string id = "", name = ""; }
    public sealed class TossIssuedLink { public string itemId = "", publisherId = "", url = "", issuedAt = "", account = ""; }
}
