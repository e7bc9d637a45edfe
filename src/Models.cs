/*
 * Plain data holders for a post and for the product details gathered for it. Draft keeps every
 * part of a post with its defaults, and ProductInfo carries price, shipping, commerce-status and
 * image values under names that mirror Draft's fields.
 */
namespace ThreadsWriter
{
    /// <summary>
    /// Every string field starts non-null, so a new draft can be read without null checks; only
    /// bodyStyle has no initializer and stays null until assigned.
    /// </summary>
    public class Draft
    {
        public string version = "threads-writer-v1";
        public string source = "";
        public string savedAt = "";
        public string format = "short";
        public string tone = "casual";
        public string product = "";
        public string link = "";
        public string hashtags = "";
        public string facts = "";
        public string category = "";
        public string topic = "";
        public string ingredients = "";
        public string regularPrice = "";
        public string salePrice = "";
        public string discountRate = "";
        public string unitPrice = "";
        public string unitPriceSource = "";
        public string shippingInfo = "";
        public string dealNote = "";
        public string dealNotice = "✅ 초특가 인기 핫딜은\n\n빠르게 품절되거나 가격이 올라갈 수 있으니\n\n참고 부탁드려요 🙏";
        public string commerceStatus = "";
        public string commerceCheckedAt = "";
        public string title = "";
        public string body = "";
        public string linkReply = "";
        public string conversationReply = "";
        public string contentMode = "product";
        public string empathyTopic = "";
        public string imageUrl = "";
        public string imageSourceType = "";
        public int hashtagLimit = 15;
        public bool hashtagsNeedRefresh;
        /// <summary>
        /// Starts as an empty array rather than null, so a loop over candidates sees zero items on
        /// a new draft.
        /// </summary>
        public WritingCandidate[] candidates = new WritingCandidate[0];
        public RichDocument bodyStyle;
    }

    /// <summary>
    /// Besides the fields Draft also has, it holds PriceConditions, SelectedOption, CommerceSource,
    /// Name, Description and Source, which have no same-named Draft field.
    /// </summary>
    public class ProductInfo
    {
        public string RegularPrice = "";
        public string SalePrice = "";
        public string DiscountRate = "";
        public string UnitPrice = "";
        public string UnitPriceSource = "";
        public string ShippingInfo = "";
        public string PriceConditions = "";
        public string SelectedOption = "";
        public string CheckedAt = "";
        public string CommerceStatus = "";
        public string CommerceSource = "";
        public string Name = "";
        public string Description = "";
        public string Source = "";
        public string ImageUrl = "";
        /// <summary>
        /// This is the only non-empty default here: a Korean note that the image is the page's
        /// og:image URL and its original size is unchecked.
        /// </summary>
        public string ImageSourceType = "페이지 제공 대표 이미지 URL (og:image); 원본 크기 미확인";
    }
}
