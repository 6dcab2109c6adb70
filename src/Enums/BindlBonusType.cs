/*
 * Groups the loyalty type strings as constants, comparable directly with string Type fields.
 */
namespace PluginInstance.Enums
{
    public class BindlBonusType
    {
        public const string Bonus = "BONUS";
        public const string BonusDiscount = "BONUS_DISCOUNT";
        public const string Discount = "DISCOUNT";
        public const string Chop = "CHOP";
    }
}
