using System.ComponentModel;

namespace PluginInstance.Enums
{
    /// <summary>
    /// The Description values are the wire strings exchanged with the service, so renaming them
    /// breaks the mapping; enum member names are not sent.
    /// </summary>
    public enum BindlPaymentType
    {
        [Description("AFTER_PAY")]
        AfterPay, // оплата после доставки\посещения
        [Description("PREPAY")]
        Prepay, // предоплата
        [Description("NO_PAY")]
        NoPay // нет оплаты
    }

    /// <summary>
    /// The Description strings are the status values the service sends and expects.
    /// </summary>
    public enum BindlPaymentStatus
    {
        [Description("PAID_BY_CLIENT")]
        PaidByClient, // Клиент сообщил об оплате
        [Description("PAID_BY_ADMIN")]
        PaidByAdmin, // Администратор сообщил об оплате
        [Description("NOT_PAID")]
        NotPaid, // Нет оплаты
    }

    /// <summary>
    /// The Description strings are the order status values used by the service.
    /// </summary>
    public enum BindlOrderStatus
    {
        [Description("CREATED")]
        Created,
        [Description("ACCEPTED")]
        Accepted,
        [Description("FINISHED")]
        Finished,
        [Description("CANCELED")]
        Canceled,
    }
}
