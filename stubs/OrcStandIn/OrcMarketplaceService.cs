// Stand-in for the Orc sign-in/orchestrator service (an outside server): its marketplace. Items
// and purchases live in memory (the service is one instance per server). Billing answers unpaid: only free items can be bought.
using System.Collections.Concurrent;
using Elvitia.Protos.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace OrcStandIn;

public sealed class OrcMarketplaceService(OrcStore store) : MarketplaceProto.MarketplaceProtoBase
{
    private readonly ConcurrentDictionary<string, MarketplaceItemInfo> Items = new();
    private readonly ConcurrentDictionary<string, MarketplacePurchaseInfo> Purchases = new();

    private OrcStore.ClientKeyRecord Caller(ServerCallContext context) =>
        store.FindClientKey(context.RequestHeaders.GetValue("x-elvitia-client-key"))
        ?? throw new RpcException(new Status(StatusCode.Unauthenticated, "Unknown or expired client key."));

    public override Task<CreateMarketplaceItemResponse> CreateMarketplaceItem(CreateMarketplaceItemRequest request, ServerCallContext context)
    {
        var caller = Caller(context);
        var item = request.Item.Clone();
        item.Id = Guid.NewGuid().ToString("N");
        item.AccountId = caller.AccountId;
        item.CreatedAt = item.UpdatedAt = Timestamp.FromDateTime(DateTime.UtcNow);
        Items[item.Id] = item;
        return Task.FromResult(new CreateMarketplaceItemResponse { Item = item });
    }

    public override Task<GetMarketplaceItemResponse> GetMarketplaceItem(GetMarketplaceItemRequest request, ServerCallContext context)
    {
        Caller(context);
        return Items.TryGetValue(request.Id, out var item)
            ? Task.FromResult(new GetMarketplaceItemResponse { Item = item })
            : throw new RpcException(new Status(StatusCode.NotFound, $"No marketplace item {request.Id}."));
    }

    public override Task<PurchaseMarketplaceItemResponse> PurchaseMarketplaceItem(PurchaseMarketplaceItemRequest request, ServerCallContext context)
    {
        var caller = Caller(context);
        if (request.AccountId != caller.AccountId)
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Purchases are made for the caller's own account."));
        if (!Items.TryGetValue(request.MarketplaceItemId, out var item))
            return Task.FromResult(new PurchaseMarketplaceItemResponse { Success = false, Error = "No such item." });
        if (item.PricingModel != MarketplacePricingModel.MarketplacePricingFree)
            return Task.FromResult(new PurchaseMarketplaceItemResponse { Success = false, Error = "Payment required: the account has not paid." });

        var purchase = new MarketplacePurchaseInfo
        {
            Id = Guid.NewGuid().ToString("N"),
            AccountId = caller.AccountId,
            MarketplaceItemId = item.Id,
            MarketplaceItemName = item.Name,
            ItemType = item.ItemType,
            IsActive = true,
            PurchasedAt = Timestamp.FromDateTime(DateTime.UtcNow),
        };
        Purchases[purchase.Id] = purchase;
        return Task.FromResult(new PurchaseMarketplaceItemResponse { Success = true, Purchase = purchase });
    }

    public override Task<GetMyPurchasesResponse> GetMyPurchases(GetMyPurchasesRequest request, ServerCallContext context)
    {
        var caller = Caller(context);
        if (!string.IsNullOrEmpty(request.AccountId) && request.AccountId != caller.AccountId)
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Only the caller's own purchases can be read."));
        var response = new GetMyPurchasesResponse();
        response.Purchases.AddRange(Purchases.Values.Where(p => p.AccountId == caller.AccountId));
        return Task.FromResult(response);
    }
}
