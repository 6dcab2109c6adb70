// Stand-in of the loyalty service for local runs and tests: an in-memory copy of the HTTP API the plugin
// calls (cards, calculations, payments, orders, nomenclature, stop list) plus a few /admin routes to drive it.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Keeps cards, orders, queued updates and the logs of received requests in one in-memory State,
/// seeded from a JSON file (--seed, else loyalty.json beside the binary); the seed's token guards
/// the v1 and v2 routes. Each POST parses its body first and then runs its handler under a lock on
/// that State, so no two handlers run at once. The admin routes place orders and queue changed
/// copies, which v2/orders/update hands out one per call, oldest first. In calc, a sum of 1000 on a
/// 5% card gives a discount of 50 and at most min(balance, 950) bonuses; pay removes the used
/// bonuses and adds floor((sum − used) × cashback% / 100) to the balance.
/// </summary>
public static class LoyaltyServer
{
    const string DefaultUrl = "http://127.0.0.1:5081";
    static readonly string[] Kinds = { "bonus", "bonus_discount", "discount" };
    static readonly JsonSerializerOptions Output = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static WebApplication Create(string[] args)
    {
        var seedPath = Arg(args, "--seed") ?? Path.Combine(AppContext.BaseDirectory, "loyalty.json");
        var s = new State(JsonNode.Parse(File.ReadAllText(seedPath))!);

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(LocalOnly(Arg(args, "--urls") ?? DefaultUrl));
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();

        // Every v1/v2 call must carry the token as the raw Authorization header value.
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            var guarded = path.StartsWith("/v1/", StringComparison.OrdinalIgnoreCase) || path.StartsWith("/v2/", StringComparison.OrdinalIgnoreCase);
            if (guarded && ctx.Request.Headers.Authorization.ToString() != s.Token)
            {
                await Error(401, "unauthorized").ExecuteAsync(ctx);
                return;
            }
            await next();
        });

        // Reads the JSON body, then runs the handler under the one state lock; the v2/orders calls
        // must also carry the token in the body.
        void Post(string pattern, Func<HttpContext, JsonNode?, IResult> handle) =>
            app.MapPost(pattern, async (HttpContext ctx) =>
            {
                JsonNode? body;
                try { body = await JsonNode.ParseAsync(ctx.Request.Body); }
                catch (JsonException) { return Error(400, "bad json"); }
                if (ctx.Request.Path.StartsWithSegments("/v2/orders") && Str(body?["token"]) != s.Token) return Error(401, "unauthorized");
                lock (s) return handle(ctx, body);
            });

        Post("/v1/card", (ctx, body) =>
        {
            var card = s.CardByNumber(Str(body?["card_number"]));
            return card == null ? Error(404, "card not found") : Json(card.ToJson());
        });

        Post("/v1/client_phone", (ctx, body) =>
        {
            var number = ctx.Request.Query["card_num"].FirstOrDefault();
            var card = s.CardByNumber(string.IsNullOrEmpty(number) ? Str(body?["card_number"]) : number);
            return card == null ? Error(404, "card not found") : Json(new JsonObject { ["client_id"] = card.ClientId, ["phone"] = card.Phone });
        });

        Post("/v1/client", (ctx, body) =>
        {
            var phone = Digits(Str(body?["phone"]));
            var cards = s.Cards.Where(c => phone != "" && Digits(c.Phone) == phone).Select(c => (JsonNode)c.ToJson()).ToArray();
            return cards.Length == 0 ? Error(404, "client not found") : Json(new JsonArray(cards));
        });

        Post("/v1/{kind}/calc", (ctx, body) =>
        {
            var kind = ctx.Request.RouteValues["kind"]?.ToString() ?? "";
            var card = s.CardByNumber(Str(body?["card_number"]));
            if (!Kinds.Contains(kind)) return Error(404, "unknown path");
            if (card == null) return Error(404, "card not found");
            var sum = Dec(body?["sum"]);
            var discount = Percent(sum, card.DiscountPercent);
            var bonuses = Math.Max(0, Math.Min(card.Balance, Math.Floor(sum - discount)));
            var result = new JsonObject { ["total_sum"] = Num(sum - discount), ["discount_sum"] = Num(discount), ["bonuses_to_spent"] = Num(bonuses) };
            s.Calculations.Add(new JsonObject { ["kind"] = kind, ["card"] = card.Number, ["sum"] = Num(sum), ["result"] = result.DeepClone() });
            return Json(result);
        });

        Post("/v1/{kind}/pay", (ctx, body) =>
        {
            var kind = ctx.Request.RouteValues["kind"]?.ToString() ?? "";
            var card = s.CardByNumber(Str(body?["card_number"]));
            if (!Kinds.Contains(kind)) return Error(404, "unknown path");
            if (card == null) return Error(404, "card not found");
            var sum = Dec(body?["sum"]);
            var used = Dec(body?["bonuses_used"]);
            var cashback = Math.Max(0, Math.Floor((sum - used) * card.CashbackPercent / 100));
            card.Balance = card.Balance - used + cashback;
            s.PaymentReports.Add(new JsonObject
            {
                ["kind"] = kind, ["card"] = card.Number, ["sum"] = Num(sum), ["bonusesUsed"] = Num(used),
                ["cashbackAdded"] = Num(cashback), ["products"] = body?["products"]?.DeepClone(), ["balanceAfter"] = Num(card.Balance)
            });
            return Json(card.ToJson());
        });

        // Only orders in progress are listed; /admin/state shows all of them.
        Post("/v2/orders/list", (ctx, body) => Json(Array(s.Orders.Where(o => Str(o["status"]) is not ("FINISHED" or "CANCELED")))));

        Post("/v2/orders", (ctx, body) =>
        {
            if (body?["order"] is not JsonObject sent) return Error(400, "order missing");
            s.Received.Add(sent.DeepClone());
            var order = (JsonObject)sent.DeepClone();
            var id = Int(order["idServer"]);
            // Without an idServer, a held order with the same POS id is updated and keeps its idServer.
            var index = id != null ? s.Orders.FindIndex(o => Int(o["idServer"]) == id)
                : Str(order["id"]) is { Length: > 0 } posId ? s.Orders.FindIndex(o => SameId(o["id"], posId)) : -1;
            if (id == null) order["idServer"] = index < 0 ? s.NextIdServer++ : s.Orders[index]["idServer"]!.DeepClone();
            else s.NextIdServer = Math.Max(s.NextIdServer, id.Value + 1);
            if (index < 0) s.Orders.Add(order);
            else s.Orders[index] = order;
            return Json(order);
        });

        Post("/v2/orders/update", (ctx, body) =>
            s.Updates.Count == 0 ? Error(404, "no updates") : Json(s.Updates.Dequeue()));

        Post("/v2/integrations/iiko/add/products", (ctx, body) =>
        {
            if (body is not JsonArray products) return Error(400, "product list expected");
            s.Nomenclature = products.Select(p => p?.DeepClone()).ToList();
            return Json(new JsonObject());
        });

        Post("/v2/integrations/iiko/allowed/product", (ctx, body) =>
        {
            if (body?["productsStopList"] is not JsonArray list) return Error(400, "productsStopList expected");
            s.StopListReports.Add(list.DeepClone());
            foreach (var entry in list.OfType<JsonObject>())
            {
                var index = s.StopList.FindIndex(e => SameId(e?["productId"], entry["productId"]));
                if (index < 0) s.StopList.Add(entry.DeepClone());
                else s.StopList[index] = entry.DeepClone();
            }
            return Json(new JsonObject());
        });

        // Places an order as the app would; it is listed with no POS id until the plugin sends it back.
        Post("/admin/orders", (ctx, body) =>
        {
            var phone = Str(body?["customer"]?["phone"]);
            var paid = body?["paid"] is JsonValue p && p.TryGetValue(out bool b) && b;
            var order = new JsonObject
            {
                ["id"] = null,
                ["idServer"] = s.NextIdServer++,
                ["tableId"] = body?["table"] is JsonValue table ? table.ToString() : null
            };
            if (body?["address"] is JsonObject address) order["address"] = address.DeepClone();
            order["customer"] = new JsonObject { ["id"] = s.CardByPhone(phone)?.ClientId, ["name"] = Str(body?["customer"]?["name"]), ["phone"] = phone };
            order["items"] = s.Items(body?["items"], keepIds: false);
            order["paymentType"] = paid ? "PREPAY" : "AFTER_PAY";
            order["payStatus"] = paid ? "PAID_BY_CLIENT" : "NOT_PAID";
            order["status"] = "CREATED";
            order["payments"] = new JsonArray();
            order["discountSum"] = 0;
            order["bonusSum"] = 0;
            order["resultSum"] = 0;
            order["externalData"] = new JsonArray();
            s.SetSums(order);
            s.Orders.Add(order);
            return Json(new JsonObject { ["idServer"] = order["idServer"]!.DeepClone() });
        });

        // Queues a changed copy of a held order for v2/orders/update; the held copy stays as it is.
        Post("/admin/updates", (ctx, body) =>
        {
            var id = Int(body?["idServer"]);
            var held = id == null ? null : s.Orders.FirstOrDefault(o => Int(o["idServer"]) == id);
            if (held == null) return Error(404, "order not found");
            var update = (JsonObject)held.DeepClone();
            if (body?["items"] is JsonArray items)
            {
                update["items"] = s.Items(items, keepIds: true);
                s.SetSums(update);
            }
            foreach (var key in new[] { "status", "payStatus" })
                if (body?[key] is JsonValue value) update[key] = value.DeepClone();
            s.Updates.Enqueue(update);
            return Json(update);
        });

        app.MapGet("/admin/state", () =>
        {
            lock (s)
                return Json(new JsonObject
                {
                    ["cards"] = new JsonArray(s.Cards.Select(c => (JsonNode)c.ToJson()).ToArray()),
                    ["orders"] = Array(s.Orders),
                    ["queuedUpdates"] = Array(s.Updates),
                    ["receivedOrders"] = Array(s.Received),
                    ["calculations"] = Array(s.Calculations),
                    ["paymentReports"] = Array(s.PaymentReports),
                    ["nomenclature"] = Array(s.Nomenclature),
                    ["stopList"] = Array(s.StopList),
                    ["stopListReports"] = Array(s.StopListReports)
                });
        });

        return app;
    }

    sealed class State
    {
        public string Token;
        public List<Card> Cards;
        public List<JsonNode> Orders = new(), Received = new(), Calculations = new(), PaymentReports = new();
        public List<JsonNode> StopList = new(), StopListReports = new();
        public List<JsonNode?> Nomenclature = new();
        public Queue<JsonNode> Updates = new();
        public int NextIdServer = 1001;

        public State(JsonNode seed)
        {
            Token = Str(seed["token"]) ?? "";
            Cards = seed["cards"].Deserialize<List<Card>>(JsonSerializerOptions.Web) ?? new();
        }

        public Card? CardByNumber(string? number) => Cards.FirstOrDefault(c => c.Number == number);

        public Card? CardByPhone(string? phone) =>
            Digits(phone) == "" ? null : Cards.FirstOrDefault(c => Digits(c.Phone) == Digits(phone));

        // Items as the app sends them; a missing price comes from the nomenclature, else 0.
        public JsonArray Items(JsonNode? items, bool keepIds) =>
            new((items as JsonArray ?? new JsonArray()).Select(item =>
            {
                var productId = Str(item?["productId"]);
                var price = item?["price"] ?? Nomenclature.FirstOrDefault(p => SameId(p?["id"], productId))?["price"];
                return (JsonNode)new JsonObject
                {
                    ["id"] = keepIds ? Str(item?["id"]) : null,
                    ["productId"] = productId,
                    ["amount"] = Num(Dec(item?["amount"])),
                    ["price"] = Num(Dec(price))
                };
            }).ToArray());

        // discountSum and resultSum from the items and the discount of the customer's card.
        public void SetSums(JsonObject order)
        {
            var card = CardByPhone(Str(order["customer"]?["phone"]));
            var sum = (order["items"] as JsonArray ?? new JsonArray()).Sum(i => Dec(i?["price"]) * Dec(i?["amount"]));
            var discount = Percent(sum, card?.DiscountPercent ?? 0);
            order["discountSum"] = Num(discount);
            order["resultSum"] = Num(sum - discount);
        }
    }

    sealed class Card
    {
        public string Number { get; set; } = "";
        public string CardId { get; set; } = "";
        public string Type { get; set; } = "";
        public string Holder { get; set; } = "";
        public string Phone { get; set; } = "";
        public string RegisterDate { get; set; } = "2024-01-15";
        public int ClientId { get; set; }
        public int DiscountPercent { get; set; }
        public decimal Balance { get; set; }
        public int CashbackPercent { get; set; }
        public int ChopElements { get; set; }
        public int ChopElementsToComplete { get; set; }

        public JsonObject ToJson() => new()
        {
            ["card_id"] = CardId,
            ["number"] = Number,
            ["type"] = Type,
            ["register_date"] = RegisterDate,
            ["user"] = new JsonObject { ["fio"] = Holder },
            ["loyalty"] = new JsonObject
            {
                ["current_loyalty_name"] = "Базовый",
                ["current_loyalty_level"] = "1",
                ["type"] = Type,
                ["bonus_percent"] = CashbackPercent,
                ["bonuses_all"] = (int)Math.Floor(Balance),
                ["discount_percent"] = DiscountPercent,
                ["chop_elements"] = ChopElements,
                ["chop_elements_to_complete"] = ChopElementsToComplete,
                ["completed"] = ChopElements >= ChopElementsToComplete
            }
        };
    }

    static IResult Json(JsonNode? node, int status = 200) =>
        Results.Text(node?.ToJsonString(Output) ?? "null", "application/json; charset=utf-8", statusCode: status);

    static IResult Error(int status, string message) => Json(new JsonObject { ["error"] = message }, status);

    static JsonArray Array(IEnumerable<JsonNode?> nodes) => new(nodes.Select(n => n?.DeepClone()).ToArray());

    static decimal Percent(decimal sum, int percent) => Math.Round(sum * percent / 100, 2, MidpointRounding.AwayFromZero);

    // Dividing by 1.000… drops trailing zeros, so 45.00 is written as 45.
    static JsonNode Num(decimal value) => JsonValue.Create(value / 1.0000000000000000000000000000m);

    static string? Str(JsonNode? node) => node is JsonValue ? node.ToString() : null;

    static decimal Dec(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue(out decimal d) ? d
        : decimal.TryParse(Str(node), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;

    static int? Int(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue(out int i) ? i : int.TryParse(Str(node), out var parsed) ? parsed : null;

    static string Digits(string? text) => new((text ?? "").Where(char.IsDigit).ToArray());

    static bool SameId(JsonNode? id, JsonNode? other) => SameId(id, Str(other));

    static bool SameId(JsonNode? id, string? other) => other != null && string.Equals(Str(id), other, StringComparison.OrdinalIgnoreCase);

    static string? Arg(string[] args, string name)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == name && i + 1 < args.Length) return args[i + 1];
            if (args[i].StartsWith(name + "=")) return args[i][(name.Length + 1)..];
        }
        return null;
    }

    // Keeps scheme and port of each URL but always binds 127.0.0.1.
    static string LocalOnly(string urls) => string.Join(';', urls
        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(u => Regex.Match(u, @"^(\w+)://(\[[^\]]*\]|[^:/]*)(:\d+)?"))
        .Where(m => m.Success)
        .Select(m => $"{m.Groups[1].Value}://127.0.0.1{m.Groups[3].Value}")
        .Distinct()
        .DefaultIfEmpty(DefaultUrl));
}
