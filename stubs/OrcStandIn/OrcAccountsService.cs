// Stand-in for the Orc sign-in/orchestrator service (an outside server): its accounts. Only `Get`,
// the call the control plane makes after sign-in; a caller reads its own account and no other.
using Elvitia.Protos.V1;
using Grpc.Core;

namespace OrcStandIn;

public sealed class OrcAccountsService(OrcStore store) : AccountsProto.AccountsProtoBase
{
    public override Task<GetAccountResponse> Get(GetAccountRequest request, ServerCallContext context)
    {
        var caller = store.FindClientKey(context.RequestHeaders.GetValue("x-elvitia-client-key"))
            ?? throw new RpcException(new Status(StatusCode.Unauthenticated, "Unknown or expired client key."));
        if (request.AccountId != caller.AccountId)
            throw new RpcException(new Status(StatusCode.PermissionDenied, "A caller reads its own account only."));
        var owner = store.FindUser(caller.UserId);
        return Task.FromResult(new GetAccountResponse
        {
            Account = new Account { Id = caller.AccountId, Name = owner?.AccountName ?? "" },
        });
    }
}
