#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;
namespace Elvitia.Protos.V1 {

    /// <summary>
    /// Static so there is one shared descriptor per application domain; nothing here holds per-call
    /// state, and every consumer reads the same object through Descriptor.
    /// </summary>
    public static class AccountModelsReflection {
        /// <summary>
        /// Written only by the static constructor below, and never reassigned afterwards. It is not
        /// readonly, but no other member in this class touches it, so after type initialization it
        /// stays fixed.
        /// </summary>
        private static pbr::FileDescriptor descriptor;
        /// <summary>
        /// The first access to this property makes the runtime run the static constructor before
        /// the getter body. Callers therefore get the linked descriptor rather than the unset
        /// field. Initialization runs once even when several threads read the property at the same
        /// moment.
        /// </summary>
        public static pbr::FileDescriptor Descriptor {
            // Returns the same FileDescriptor instance on every call, so reference comparisons
            // against it, or against descriptors reached from it, stay stable for the life of the
            // process.
            get { return descriptor; }
        }

        /// <summary>
        /// Runs once, before Descriptor is first read. If decoding or linking throws, the runtime
        /// wraps the error in a TypeInitializationException. Every later access to this type then
        /// fails with that same exception instead of retrying, so a broken descriptor makes all
        /// message types that depend on it unusable until restart.
        /// </summary>
        static AccountModelsReflection() {
            // The string chunks are joined in order into one base64 text before conversion, so
            // they form a single value and their order matters. Dropping, reordering or editing
            // any chunk changes the decoded bytes. That yields a FormatException on invalid
            // base64, or a parse or link failure in FromGeneratedCode on valid base64 that is not
            // the expected descriptor.
            byte[] descriptorData = global::System.Convert.FromBase64String(
                string.Concat(
                    "CiRQcm90b3MvVjEvTW9kZWxzL0FjY291bnRNb2RlbHMucHJvdG8SD2RhaXNp",
                    "LnByb3Rvcy52MRofZ29vZ2xlL3Byb3RvYnVmL3RpbWVzdGFtcC5wcm90bxoj",
                    "UHJvdG9zL1YxL01vZGVscy9TeXN0ZW1Nb2RlbHMucHJvdG8aIlByb3Rvcy9W",
                    "MS9Nb2RlbHMvRHJpdmVNb2RlbHMucHJvdG8aI1Byb3Rvcy9WMS9Nb2RlbHMv",
                    "Q3JlZGl0TW9kZWxzLnByb3RvGiFQcm90b3MvVjEvTW9kZWxzL0hvc3RNb2Rl",
                    "bHMucHJvdG8aIVByb3Rvcy9WMS9Nb2RlbHMvRGFwcE1vZGVscy5wcm90byIT",
                    "ChFHZXRBY2NvdW50UmVxdWVzdCJRChJHZXRBY2NvdW50UmVzcG9uc2USKQoH",
                    "QWNjb3VudBgBIAEoCzIYLmRhaXNpLnByb3Rvcy52MS5BY2NvdW50EhAKCEhh",
                    "c1RheElkGAIgASgIIkEKFFVwZGF0ZUFjY291bnRSZXF1ZXN0EikKB0FjY291",
                    "bnQYASABKAsyGC5kYWlzaS5wcm90b3MudjEuQWNjb3VudCJKChVVcGRhdGVB",
                    "Y2NvdW50UmVzcG9uc2USDwoHU3VjY2VzcxgBIAEoCBIUCgdNZXNzYWdlGAIg",
                    "ASgJSACIAQFCCgoIX01lc3NhZ2UiYgoRQ3JlYXRlVXNlclJlcXVlc3QSIwoE",
                    "VXNlchgBIAEoCzIVLmRhaXNpLnByb3Rvcy52MS5Vc2VyEhgKC0FjY291bnRO",
                    "YW1lGAIgASgJSACIAQFCDgoMX0FjY291bnROYW1lImwKEkNyZWF0ZVVzZXJS",
                    "ZXNwb25zZRIPCgdTdWNjZXNzGAEgASgIEiMKBFVzZXIYAiABKAsyFS5kYWlz",
                    "aS5wcm90b3MudjEuVXNlchIUCgdNZXNzYWdlGAMgASgJSACIAQFCCgoIX01l",
                    "c3NhZ2UiIAoOR2V0VXNlclJlcXVlc3QSDgoGVXNlcklkGAEgASgJImkKD0dl",
                    "dFVzZXJSZXNwb25zZRIjCgRVc2VyGAEgASgLMhUuZGFpc2kucHJvdG9zLnYx",
                    "LlVzZXISDwoHU3VjY2VzcxgCIAEoCBIUCgdNZXNzYWdlGAMgASgJSACIAQFC",
                    "CgoIX01lc3NhZ2UiPgoPR2V0VXNlcnNSZXF1ZXN0EisKBlBhZ2luZxgBIAEo",
                    "CzIbLmRhaXNpLnByb3Rvcy52MS5QYWdpbmdJbmZvIkwKEEdldFVzZXJzUmVz",
                    "cG9uc2USJAoFVXNlcnMYASADKAsyFS5kYWlzaS5wcm90b3MudjEuVXNlchIS",
                    "CgpUb3RhbENvdW50GAIgASgFIiQKEkFyY2hpdmVVc2VyUmVxdWVzdBIOCgZV",
                    "c2VySWQYASABKAkiSAoTQXJjaGl2ZVVzZXJSZXNwb25zZRIPCgdTdWNjZXNz",
                    "GAEgASgIEhQKB01lc3NhZ2UYAiABKAlIAIgBAUIKCghfTWVzc2FnZSI4ChFV",
                    "cGRhdGVVc2VyUmVxdWVzdBIjCgRVc2VyGAEgASgLMhUuZGFpc2kucHJvdG9z",
                    "LnYxLlVzZXIiRwoSVXBkYXRlVXNlclJlc3BvbnNlEg8KB1N1Y2Nlc3MYASAB",
                    "KAgSFAoHTWVzc2FnZRgCIAEoCUgAiAEBQgoKCF9NZXNzYWdlIpkBCgdBY2Nv",
                    "dW50EgoKAklkGAEgASgJEgwKBE5hbWUYAiABKAkSEgoFVGF4SWQYAyABKAlI",
                    "AIgBARI/ChJEcml2ZVN0b3JhZ2VMaW1pdHMYBCABKAsyHi5kYWlzaS5wcm90",
                    "b3MudjEuU3RvcmFnZUxpbWl0c0gBiAEBQggKBl9UYXhJZEIVChNfRHJpdmVT",
                    "dG9yYWdlTGltaXRzIuEDCgRVc2VyEgoKAklkGAEgASgJEgwKBE5hbWUYAiAB",
                    "KAkSFAoMRW1haWxBZGRyZXNzGAMgASgJEhIKBVBob25lGAQgASgJSACIAQES",
                    "EwoGU291cmNlGAUgASgJSAGIAQESKAoEUm9sZRgGIAEoDjIaLmRhaXNpLnBy",
                    "b3Rvcy52MS5Vc2VyUm9sZXMSOwoSRGF0ZUVtYWlsQ29uZmlybWVkGAcgASgL",
                    "MhouZ29vZ2xlLnByb3RvYnVmLlRpbWVzdGFtcEgCiAEBEjsKEkRhdGVQaG9u",
                    "ZUNvbmZpcm1lZBgIIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5UaW1lc3RhbXBI",
                    "A4gBARIWCg5BbGxvd2VkVG9Mb2dpbhgJIAEoCBIQCghBbGxvd1NNUxgKIAEo",
                    "CBISCgpBbGxvd0VtYWlsGAsgASgIEi4KCkVtYWlsTGlzdHMYDCADKAsyGi5k",
                    "YWlzaS5wcm90b3MudjEuRW1haWxMaXN0EisKBlN0YXR1cxgNIAEoDjIbLmRh",
                    "aXNpLnByb3Rvcy52MS5Vc2VyU3RhdHVzQggKBl9QaG9uZUIJCgdfU291cmNl",
                    "QhUKE19EYXRlRW1haWxDb25maXJtZWRCFQoTX0RhdGVQaG9uZUNvbmZpcm1l",
                    "ZCIlCglFbWFpbExpc3QSCgoCSWQYASABKAkSDAoETmFtZRgCIAEoCSJGChdB",
                    "ZG1pbkdldEFjY291bnRzUmVxdWVzdBIrCgZQYWdpbmcYASABKAsyGy5kYWlz",
                    "aS5wcm90b3MudjEuUGFnaW5nSW5mbyJmChhBZG1pbkdldEFjY291bnRzUmVz",
                    "cG9uc2USNgoIQWNjb3VudHMYASADKAsyJC5kYWlzaS5wcm90b3MudjEuQWRt",
                    "aW5BY2NvdW50U3VtbWFyeRISCgpUb3RhbENvdW50GAIgASgFIi8KE0FkbWlu",
                    "QWNjb3VudFN1bW1hcnkSCgoCSWQYASABKAkSDAoETmFtZRgCIAEoCSIrChZB",
                    "ZG1pbkdldEFjY291bnRSZXF1ZXN0EhEKCUFjY291bnRJZBgBIAEoCSK0AQoX",
                    "QWRtaW5HZXRBY2NvdW50UmVzcG9uc2USKQoHQWNjb3VudBgBIAEoCzIYLmRh",
                    "aXNpLnByb3Rvcy52MS5BY2NvdW50EhEKCVVzZXJDb3VudBgCIAEoBRIRCglI",
                    "b3N0Q291bnQYAyABKAUSEAoIQXBwQ291bnQYBCABKAUSNgoKQ3JlZGl0SW5m",
                    "bxgFIAEoCzIiLmRhaXNpLnByb3Rvcy52MS5DcmVkaXRBY2NvdW50SW5mbyI8",
                    "ChlBZG1pblVwZGF0ZUFjY291bnRSZXF1ZXN0EhEKCUFjY291bnRJZBgBIAEo",
                    "CRIMCgROYW1lGAIgASgJIjMKHkFkbWluQXVkaXRDcmVkaXRCYWxhbmNlUmVx",
                    "dWVzdBIRCglBY2NvdW50SWQYASABKAkiggMKH0FkbWluQXVkaXRDcmVkaXRC",
                    "YWxhbmNlUmVzcG9uc2USEQoJQWNjb3VudElkGAEgASgJEhUKDVN0b3JlZEJh",
                    "bGFuY2UYAiABKAMSGQoRQ2FsY3VsYXRlZEJhbGFuY2UYAyABKAMSGQoRU3Rv",
                    "cmVkVG90YWxFYXJuZWQYBCABKAMSHQoVQ2FsY3VsYXRlZFRvdGFsRWFybmVk",
                    "GAUgASgDEhgKEFN0b3JlZFRvdGFsU3BlbnQYBiABKAMSHAoUQ2FsY3VsYXRl",
                    "ZFRvdGFsU3BlbnQYByABKAMSHAoUU3RvcmVkVG90YWxQdXJjaGFzZWQYCCAB",
                    "KAMSIAoYQ2FsY3VsYXRlZFRvdGFsUHVyY2hhc2VkGAkgASgDEhgKEFRyYW5z",
                    "YWN0aW9uQ291bnQYCiABKAUSFgoOQmFsYW5jZU1hdGNoZXMYCyABKAgSFAoM",
                    "V2FzQ29ycmVjdGVkGAwgASgIEhQKB01lc3NhZ2UYDSABKAlIAIgBAUIKCghf",
                    "TWVzc2FnZSJhChxBZG1pblNldFN0b3JhZ2VMaW1pdHNSZXF1ZXN0EhEKCUFj",
                    "Y291bnRJZBgBIAEoCRIuCgZMaW1pdHMYAiABKAsyHi5kYWlzaS5wcm90b3Mu",
                    "djEuU3RvcmFnZUxpbWl0cyJdChtBZG1pbkdldEFjY291bnRVc2Vyc1JlcXVl",
                    "c3QSEQoJQWNjb3VudElkGAEgASgJEisKBlBhZ2luZxgCIAEoCzIbLmRhaXNp",
                    "LnByb3Rvcy52MS5QYWdpbmdJbmZvIlgKHEFkbWluR2V0QWNjb3VudFVzZXJz",
                    "UmVzcG9uc2USJAoFVXNlcnMYASADKAsyFS5kYWlzaS5wcm90b3MudjEuVXNl",
                    "chISCgpUb3RhbENvdW50GAIgASgFIl0KG0FkbWluR2V0QWNjb3VudEhvc3Rz",
                    "UmVxdWVzdBIRCglBY2NvdW50SWQYASABKAkSKwoGUGFnaW5nGAIgASgLMhsu",
                    "ZGFpc2kucHJvdG9zLnYxLlBhZ2luZ0luZm8iWAocQWRtaW5HZXRBY2NvdW50",
                    "SG9zdHNSZXNwb25zZRIkCgVIb3N0cxgBIAMoCzIVLmRhaXNpLnByb3Rvcy52",
                    "MS5Ib3N0EhIKClRvdGFsQ291bnQYAiABKAUiXAoaQWRtaW5HZXRBY2NvdW50",
                    "QXBwc1JlcXVlc3QSEQoJQWNjb3VudElkGAEgASgJEisKBlBhZ2luZxgCIAEo",
                    "CzIbLmRhaXNpLnByb3Rvcy52MS5QYWdpbmdJbmZvIlYKG0FkbWluR2V0QWNj",
                    "b3VudEFwcHNSZXNwb25zZRIjCgRBcHBzGAEgAygLMhUuZGFpc2kucHJvdG9z",
                    "LnYxLkRhcHASEgoKVG90YWxDb3VudBgCIAEoBSpeCglVc2VyUm9sZXMSEwoP",
                    "VXNlclJvbGVzUmVhZGVyEAASFAoQVXNlclJvbGVzTWFuYWdlchABEhIKDlVz",
                    "ZXJSb2xlc093bmVyEAISEgoOVXNlclJvbGVzQWRtaW4QAyo6CgpVc2VyU3Rh",
                    "dHVzEhQKEFVzZXJTdGF0dXNBY3RpdmUQABIWChJVc2VyU3RhdHVzQXJjaGl2",
                    "ZWQQAWIGcHJvdG8z"));
            // Parses the bytes and links them to the dependency descriptors, which must match the
            // imports named inside the data, or linking fails. Reading each Reflection.Descriptor
            // runs that class's static constructor first, so the dependencies are built before
            // this file. The type info lists the two enums, then one entry per message, matched to
            // the descriptor by position: 32 entries, from GetAccountRequest to
            // AdminGetAccountAppsResponse. Each entry gives the type, its parser, its property
            // names in field order and any oneof names. For example, Account lists four properties
            // and repeats TaxId and DriveStorageLimits as oneofs, while GetAccountRequest passes
            // null because it has no fields.
            descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
                new pbr::FileDescriptor[] {
                    pb::WellKnownTypes.TimestampReflection.Descriptor,
                    SystemModelsReflection.Descriptor,
                    DriveModelsReflection.Descriptor,
                    CreditModelsReflection.Descriptor,
                    HostModelsReflection.Descriptor,
                    DappModelsReflection.Descriptor,
                },
                new pbr::GeneratedClrTypeInfo(new[] { typeof(UserRoles), typeof(UserStatus) }, null, new pbr::GeneratedClrTypeInfo[] {
                    new pbr::GeneratedClrTypeInfo(typeof(GetAccountRequest), GetAccountRequest.Parser, null, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(GetAccountResponse), GetAccountResponse.Parser, new[] { "Account", "HasTaxId" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(UpdateAccountRequest), UpdateAccountRequest.Parser, new[] { "Account" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(UpdateAccountResponse), UpdateAccountResponse.Parser, new[] { "Success", "Message" }, new[] { "Message" }, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(CreateUserRequest), CreateUserRequest.Parser, new[] { "User", "AccountName" }, new[] { "AccountName" }, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(CreateUserResponse), CreateUserResponse.Parser, new[] { "Success", "User", "Message" }, new[] { "Message" }, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(GetUserRequest), GetUserRequest.Parser, new[] { "UserId" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(GetUserResponse), GetUserResponse.Parser, new[] { "User", "Success", "Message" }, new[] { "Message" }, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(GetUsersRequest), GetUsersRequest.Parser, new[] { "Paging" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(GetUsersResponse), GetUsersResponse.Parser, new[] { "Users", "TotalCount" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(ArchiveUserRequest), ArchiveUserRequest.Parser, new[] { "UserId" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(ArchiveUserResponse), ArchiveUserResponse.Parser, new[] { "Success", "Message" }, new[] { "Message" }, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(UpdateUserRequest), UpdateUserRequest.Parser, new[] { "User" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(UpdateUserResponse), UpdateUserResponse.Parser, new[] { "Success", "Message" }, new[] { "Message" }, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(Account), Account.Parser, new[] { "Id", "Name", "TaxId", "DriveStorageLimits" }, new[] { "TaxId", "DriveStorageLimits" }, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(User), User.Parser, new[] { "Id", "Name", "EmailAddress", "Phone", "Source", "Role", "DateEmailConfirmed", "DatePhoneConfirmed", "AllowedToLogin", "AllowSMS", "AllowEmail", "EmailLists", "Status" }, new[] { "Phone", "Source", "DateEmailConfirmed", "DatePhoneConfirmed" }, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(EmailList), EmailList.Parser, new[] { "Id", "Name" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(AdminGetAccountsRequest), AdminGetAccountsRequest.Parser, new[] { "Paging" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(AdminGetAccountsResponse), AdminGetAccountsResponse.Parser, new[] { "Accounts", "TotalCount" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(AdminAccountSummary), AdminAccountSummary.Parser, new[] { "Id", "Name" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(AdminGetAccountRequest), AdminGetAccountRequest.Parser, new[] { "AccountId" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(AdminGetAccountResponse), AdminGetAccountResponse.Parser, new[] { "Account", "UserCount", "HostCount", "AppCount", "CreditInfo" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(AdminUpdateAccountRequest), AdminUpdateAccountRequest.Parser, new[] { "AccountId", "Name" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(AdminAuditCreditBalanceRequest), AdminAuditCreditBalanceRequest.Parser, new[] { "AccountId" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(AdminAuditCreditBalanceResponse), AdminAuditCreditBalanceResponse.Parser, new[] { "AccountId", "StoredBalance", "CalculatedBalance", "StoredTotalEarned", "CalculatedTotalEarned", "StoredTotalSpent", "CalculatedTotalSpent", "StoredTotalPurchased", "CalculatedTotalPurchased", "TransactionCount", "BalanceMatches", "WasCorrected", "Message" }, new[] { "Message" }, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(AdminSetStorageLimitsRequest), AdminSetStorageLimitsRequest.Parser, new[] { "AccountId", "Limits" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(AdminGetAccountUsersRequest), AdminGetAccountUsersRequest.Parser, new[] { "AccountId", "Paging" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(AdminGetAccountUsersResponse), AdminGetAccountUsersResponse.Parser, new[] { "Users", "TotalCount" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(AdminGetAccountHostsRequest), AdminGetAccountHostsRequest.Parser, new[] { "AccountId", "Paging" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(AdminGetAccountHostsResponse), AdminGetAccountHostsResponse.Parser, new[] { "Hosts", "TotalCount" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(AdminGetAccountAppsRequest), AdminGetAccountAppsRequest.Parser, new[] { "AccountId", "Paging" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(AdminGetAccountAppsResponse), AdminGetAccountAppsResponse.Parser, new[] { "Apps", "TotalCount" }, null, null, null, null),
                }));
        }
    }
}
#endregion Designer generated code
