// Stand-in of the POS host: the terminal's catalogue (tables, products, payment and discount types,
// users...) as read from the terminal data file (stubs/PosHost/terminal.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace FrontApiStandIn
{
    public class TerminalData
    {
        public TerminalGroup TerminalGroup { get; set; } = new();
        public List<Section> Sections { get; set; } = new();
        public List<ProductGroup> ProductGroups { get; set; } = new();
        public List<Product> Products { get; set; } = new();
        public List<Template> Templates { get; set; } = new();
        public List<OrderType> OrderTypes { get; set; } = new();
        public List<PaymentType> PaymentTypes { get; set; } = new();
        public List<DiscountType> DiscountTypes { get; set; } = new();
        public List<User> Users { get; set; } = new();
        public List<Street> Streets { get; set; } = new();
        public List<RemovalType> RemovalTypes { get; set; } = new();
        public Dictionary<Guid, decimal> StopList { get; set; } = new();
        public DeliverySettings DeliverySettings { get; set; } = new();
        public bool CafeSessionOpen { get; set; }

        public static TerminalData Load(string path)
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
            var data = JsonSerializer.Deserialize<TerminalData>(File.ReadAllText(path), options)!;
            data.Resolve();
            return data;
        }

        /// <summary>Links the ids of the file to the objects they name.</summary>
        private void Resolve()
        {
            Sections.ForEach(s => s.TerminalsGroup = TerminalGroup);
            TerminalGroup.DefaultTable = Sections.SelectMany(s => s.Tables).First(t => t.Number == TerminalGroup.DefaultTableNumber);
            void Link(IEnumerable<SimpleModifier> simple, IEnumerable<GroupModifier> groups)
            {
                foreach (var m in simple)
                    m.Product = Products.First(p => p.Id == m.ProductId);
                foreach (var g in groups)
                {
                    g.ProductGroup = ProductGroups.First(pg => pg.Id == g.GroupId);
                    foreach (var c in g.Items)
                        c.Product = Products.First(p => p.Id == c.ProductId);
                }
            }
            foreach (var t in Templates)
            {
                t.Scale = new Scale(new Size(t.DefaultSizeId));
                Link(t.CommonSimpleModifiers.Concat(t.SplittableSimpleModifiers), t.CommonGroupModifiers.Concat(t.SplittableGroupModifiers));
            }
            foreach (var p in Products)
            {
                p.MenuSections = Sections.Where(s => p.Menu.Contains(s.Id)).ToList<IRestaurantSection>();
                p.Parent = ProductGroups.FirstOrDefault(g => g.Id == p.ParentGroupId);
                p.Template = Templates.FirstOrDefault(t => t.Id == p.TemplateId);
                Link(p.SimpleModifiers, p.GroupModifiers);
            }
        }
    }

    public class PriceCategory : IPriceCategory
    {
    }

    public class TerminalGroup : ITerminalsGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public int DefaultTableNumber { get; set; }
        [JsonIgnore] public ITable DefaultTable { get; set; } = null!;
        [JsonIgnore] public IPriceCategory PriceCategory { get; } = new PriceCategory();
    }

    public class Table : ITable
    {
        public int Number { get; set; }
        public string Name { get; set; } = "";
        public bool IsActive { get; set; } = true;
    }

    public class Section : IRestaurantSection
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public List<Table> Tables { get; set; } = new();
        [JsonIgnore] public ITerminalsGroup TerminalsGroup { get; set; } = null!;
        IEnumerable<ITable> IRestaurantSection.Tables => Tables;
    }

    public class ProductGroup : IProductGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
    }

    public class Size : IProductSize
    {
        public Guid Id { get; }

        public Size(Guid id) => Id = id;
    }

    public class Scale : IProductScale
    {
        public IProductSize DefaultSize { get; }

        public Scale(IProductSize defaultSize) => DefaultSize = defaultSize;
    }

    public class SimpleModifier : ISimpleModifier, IChildModifier
    {
        public Guid ProductId { get; set; }
        public int MinimumAmount { get; set; }
        public int MaximumAmount { get; set; }
        public int DefaultAmount { get; set; }
        [JsonIgnore] public IProduct Product { get; set; } = null!;
    }

    public class GroupModifier : IGroupModifier
    {
        public Guid GroupId { get; set; }
        public int MinimumAmount { get; set; }
        public int MaximumAmount { get; set; }
        public List<SimpleModifier> Items { get; set; } = new();
        [JsonIgnore] public IProductGroup ProductGroup { get; set; } = null!;
        IEnumerable<IChildModifier> IGroupModifier.Items => Items;
    }

    public class Template : ICompoundItemTemplate
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public Guid DefaultSizeId { get; set; }
        public List<SimpleModifier> CommonSimpleModifiers { get; set; } = new();
        public List<GroupModifier> CommonGroupModifiers { get; set; } = new();
        public List<SimpleModifier> SplittableSimpleModifiers { get; set; } = new();
        public List<GroupModifier> SplittableGroupModifiers { get; set; } = new();
        [JsonIgnore] public IProductScale Scale { get; set; } = null!;
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public decimal Price { get; set; }
        /// <summary>Ids of the restaurant sections whose menu includes the product.</summary>
        public List<Guid> Menu { get; set; } = new();
        public Guid? ParentGroupId { get; set; }
        public Guid? TemplateId { get; set; }
        public List<SimpleModifier> SimpleModifiers { get; set; } = new();
        public List<GroupModifier> GroupModifiers { get; set; } = new();
        [JsonIgnore] public List<IRestaurantSection> MenuSections { get; set; } = new();
        [JsonIgnore] public IProductGroup? Parent { get; set; }
        [JsonIgnore] public ICompoundItemTemplate? Template { get; set; }
        [JsonIgnore] public IProductScale? Scale => Template?.Scale;

        public static Product Of(IProduct product) => (Product)product;
    }

    public class OrderType : IOrderType
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public OrderServiceTypes OrderServiceType { get; set; }
        public bool IsDefaultForServiceType { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public bool IsEnabled { get; set; } = true;
        public bool IsHidden { get; set; }
        public bool CanBeExternalProcessed { get; set; }
        /// <summary>Payment system whose processor handles payments of this type, if any.</summary>
        public string? PaymentSystemKey { get; set; }
    }

    public class DiscountType : IDiscountType
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public bool Deleted { get; set; }
        public bool IsActive { get; set; } = true;
        public bool DiscountByFlexibleSum { get; set; }
    }

    public class User : IUser
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string Pin { get; set; } = "";
    }

    public class Credentials : ICredentials
    {
        public User User { get; }

        public Credentials(User user) => User = user;
    }

    public class Street : IStreet
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
    }

    public class RemovalType : IRemovalType
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public WriteoffType WriteoffType { get; set; }
    }

    public class DeliverySettings : IFrontDeliverySettings
    {
        public int SelfServiceDeliveryMinutes { get; set; }
        public TimeSpan? SelfServiceDeliveryDuration => SelfServiceDeliveryMinutes > 0 ? TimeSpan.FromMinutes(SelfServiceDeliveryMinutes) : null;
    }

    public class StopListKey : IStopListProductKey
    {
        public IProduct Product { get; }

        public StopListKey(IProduct product) => Product = product;
    }

    public class Client : IClient
    {
        public Guid Id { get; init; }
        public string Name { get; init; } = "";
        public string? CardNumber { get; init; }
        public List<ClientPhone> PhoneList { get; init; } = new();
        public IEnumerable<IClientPhone> Phones => PhoneList;
    }

    public record ClientPhone(string Value) : IClientPhone;
}
