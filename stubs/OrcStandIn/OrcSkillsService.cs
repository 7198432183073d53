// Stand-in for the Orc sign-in/orchestrator service (an outside server): its skills. Only
// `GetRequiredSkills`, the call every host makes at start; the required skills are the
// `RequiredSkills` entries (SkillInfo as protobuf JSON) of <data>/orc-standin.json, none unless added there.
using Elvitia.Protos.V1;
using Grpc.Core;

namespace OrcStandIn;

public sealed class OrcSkillsService(OrcStore store) : SkillsProto.SkillsProtoBase
{
    public override Task<GetRequiredSkillsResponse> GetRequiredSkills(GetRequiredSkillsRequest request, ServerCallContext context)
    {
        if (store.FindClientKey(context.RequestHeaders.GetValue("x-elvitia-client-key")) is null)
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Unknown or expired client key."));
        var response = new GetRequiredSkillsResponse();
        response.Skills.AddRange(store.RequiredSkills().Select(SkillInfo.Parser.ParseJson));
        return Task.FromResult(response);
    }
}
