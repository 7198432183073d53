/*
 * Builds the protobuf file descriptor for the drive message types and the DriveFileStatus and
 * RepositoryType enums, and exposes it through the static Descriptor property. The static
 * constructor joins an embedded base64 text and decodes it into serialized descriptor bytes. It
 * then passes those bytes to FileDescriptor.FromGeneratedCode, together with the Timestamp and
 * wrapper descriptors they depend on and a table that binds each message to its CLR type, parser,
 * property names and oneof names. Reading Descriptor runs that constructor first, so the
 * descriptor is complete before anyone can see it. The warning suppression has no matching
 * restore, so it covers the rest of the file.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Protos.V1 {

  /// <summary>Holder for reflection information generated from the drive models proto file</summary>
  public static class DriveModelsReflection {

    #region Descriptor
    /// <summary>File descriptor for the drive models proto file</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the cached field and never builds anything itself. In C#, touching any static
      // member of this class first runs the static constructor to completion. The runtime runs
      // that constructor once and makes other threads wait while it runs, so every caller sees the
      // same fully built descriptor without any lock here.
      get { return descriptor; }
    }
    /// <summary>
    /// The static constructor is the only shown place that assigns this field, and it assigns it
    /// once. If that constructor throws, for example on malformed descriptor bytes or a binding
    /// mismatch, C# raises TypeInitializationException on this access and on every later access in
    /// the process. The field is never left half-set for callers to observe.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The steps run in a fixed order: decode the text into bytes, then build the descriptor from
    /// those bytes. The dependency descriptors are read as arguments in the second step, which
    /// starts their own type initialization before this file's descriptor is built. That ordering
    /// lets references from these messages to Timestamp and the string wrapper resolve. Building
    /// the descriptor needs no other order of calls from callers.
    /// </summary>
    static DriveModelsReflection() {
      // string.Concat joins the literal chunks into one base64 text, and Convert.FromBase64String
      // turns it into the serialized descriptor bytes that FromGeneratedCode expects. The chunk
      // boundaries have no meaning; only the joined text matters. A dropped, added or altered
      // character can make FromBase64String throw FormatException, because the length or alphabet
      // becomes invalid. It can also yield bytes the descriptor parser rejects, so the chunks must
      // be kept exactly as a unit with the table below.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CiJQcm90b3MvVjEvTW9kZWxzL0RyaXZlTW9kZWxzLnByb3RvEg9kYWlzaS5w",
            "cm90b3MudjEaH2dvb2dsZS9wcm90b2J1Zi90aW1lc3RhbXAucHJvdG8aHmdv",
            "b2dsZS9wcm90b2J1Zi93cmFwcGVycy5wcm90byLfBAoJRHJpdmVGaWxlEgoK",
            "AklkGAEgASgJEhEKCUFjY291bnRJZBgCIAEoCRIMCgROYW1lGAMgASgJEgwK",
            "BFBhdGgYBCABKAkSEQoJU2l6ZUJ5dGVzGAUgASgDEhMKC0NvbnRlbnRUeXBl",
            "GAYgASgJEhIKClNoYTI1Nkhhc2gYByABKAkSLwoLRGF0ZUNyZWF0ZWQYCCAB",
            "KAsyGi5nb29nbGUucHJvdG9idWYuVGltZXN0YW1wEjAKDERhdGVNb2RpZmll",
            "ZBgJIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5UaW1lc3RhbXASFAoMSXNTeXN0",
            "ZW1GaWxlGAogASgIEjAKBlN0YXR1cxgLIAEoDjIgLmRhaXNpLnByb3Rvcy52",
            "MS5Ecml2ZUZpbGVTdGF0dXMSNgoLRGVzY3JpcHRpb24YDCABKAsyHC5nb29n",
            "bGUucHJvdG9idWYuU3RyaW5nVmFsdWVIAIgBARIMCgRUYWdzGA0gAygJEjsK",
            "DUVyYXN1cmVDb25maWcYDiABKAsyJC5kYWlzaS5wcm90b3MudjEuRXJhc3Vy",
            "ZUNvZGluZ0NvbmZpZxIUCgxSZXBvc2l0b3J5SWQYDyABKAkSEAoIRm9sZGVy",
            "SWQYECABKAkSFwoPQ3JlYXRlZEJ5VXNlcklkGBEgASgJEhkKEUNyZWF0ZWRC",
            "eVVzZXJOYW1lGBIgASgJEjMKCVRyYXNoSW5mbxgTIAEoCzIbLmRhaXNpLnBy",
            "b3Rvcy52MS5UcmFzaEVudHJ5SAGIAQFCDgoMX0Rlc2NyaXB0aW9uQgwKCl9U",
            "cmFzaEluZm8ikAMKD0RyaXZlUmVwb3NpdG9yeRIKCgJJZBgBIAEoCRIRCglB",
            "Y2NvdW50SWQYAiABKAkSDAoETmFtZRgDIAEoCRItCgRUeXBlGAQgASgOMh8u",
            "ZGFpc2kucHJvdG9zLnYxLlJlcG9zaXRvcnlUeXBlEhcKD0NyZWF0ZWRCeVVz",
            "ZXJJZBgFIAEoCRIZChFDcmVhdGVkQnlVc2VyTmFtZRgGIAEoCRIvCgtEYXRl",
            "Q3JlYXRlZBgHIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5UaW1lc3RhbXASMAoM",
            "RGF0ZU1vZGlmaWVkGAggASgLMhouZ29vZ2xlLnByb3RvYnVmLlRpbWVzdGFt",
            "cBIWCg5Ub3RhbFNpemVCeXRlcxgJIAEoAxIRCglGaWxlQ291bnQYCiABKAUS",
            "NQoKQWNjZXNzTGlzdBgLIAMoCzIhLmRhaXNpLnByb3Rvcy52MS5SZXBvc2l0",
            "b3J5QWNjZXNzEigKIFJlc3RyaWN0Rm9sZGVyQ3JlYXRpb25Ub01hbmFnZXJz",
            "GAwgASgIIo0BChBSZXBvc2l0b3J5QWNjZXNzEg4KBlVzZXJJZBgBIAEoCRIQ",
            "CghVc2VyTmFtZRgCIAEoCRINCgVJc0FwcBgDIAEoCBIXCg9HcmFudGVkQnlV",
            "c2VySWQYBCABKAkSLwoLRGF0ZUdyYW50ZWQYBSABKAsyGi5nb29nbGUucHJv",
            "dG9idWYuVGltZXN0YW1wIsICChFEcml2ZUZvbGRlclJlY29yZBIKCgJJZBgB",
            "IAEoCRIRCglBY2NvdW50SWQYAiABKAkSFAoMUmVwb3NpdG9yeUlkGAMgASgJ",
            "EgwKBE5hbWUYBCABKAkSFgoOUGFyZW50Rm9sZGVySWQYBSABKAkSEAoIRnVs",
            "bFBhdGgYBiABKAkSFwoPQ3JlYXRlZEJ5VXNlcklkGAcgASgJEhkKEUNyZWF0",
            "ZWRCeVVzZXJOYW1lGAggASgJEi8KC0RhdGVDcmVhdGVkGAkgASgLMhouZ29v",
            "Z2xlLnByb3RvYnVmLlRpbWVzdGFtcBIwCgxEYXRlTW9kaWZpZWQYCiABKAsy",
            "Gi5nb29nbGUucHJvdG9idWYuVGltZXN0YW1wEhEKCUZpbGVDb3VudBgLIAEo",
            "BRIWCg5Ub3RhbFNpemVCeXRlcxgMIAEoAyLEAQoKVHJhc2hFbnRyeRIcChRP",
            "cmlnaW5hbFJlcG9zaXRvcnlJZBgBIAEoCRIeChZPcmlnaW5hbFJlcG9zaXRv",
            "cnlOYW1lGAIgASgJEhgKEE9yaWdpbmFsRm9sZGVySWQYAyABKAkSFAoMT3Jp",
            "Z2luYWxQYXRoGAQgASgJEi8KC0RhdGVUcmFzaGVkGAUgASgLMhouZ29vZ2xl",
            "LnByb3RvYnVmLlRpbWVzdGFtcBIXCg9UcmFzaGVkQnlVc2VySWQYBiABKAki",
            "VAoLRHJpdmVGb2xkZXISDAoEUGF0aBgBIAEoCRIMCgROYW1lGAIgASgJEhEK",
            "CUZpbGVDb3VudBgDIAEoBRIWCg5Ub3RhbFNpemVCeXRlcxgEIAEoAyI/ChNF",
            "cmFzdXJlQ29kaW5nQ29uZmlnEhIKCkRhdGFTaGFyZHMYASABKAUSFAoMUGFy",
            "aXR5U2hhcmRzGAIgASgFInUKCVNoYXJkSW5mbxIPCgdTaGFyZElkGAEgASgJ",
            "Eg4KBkZpbGVJZBgCIAEoCRISCgpTaGFyZEluZGV4GAMgASgFEg4KBkhvc3RJ",
            "ZBgEIAEoCRIRCglTaXplQnl0ZXMYBSABKAMSEAoISXNQYXJpdHkYBiABKAgi",
            "uwEKDVN0b3JhZ2VMaW1pdHMSGAoQTWF4RmlsZVNpemVCeXRlcxgBIAEoAxIc",
            "ChRNYXhUb3RhbFN0b3JhZ2VCeXRlcxgCIAEoAxIYChBVc2VkU3RvcmFnZUJ5",
            "dGVzGAMgASgDEhQKDE1heEZpbGVDb3VudBgEIAEoBRJCChREZWZhdWx0RXJh",
            "c3VyZUNvbmZpZxgFIAEoCzIkLmRhaXNpLnByb3Rvcy52MS5FcmFzdXJlQ29k",
            "aW5nQ29uZmlnIoABChJWZWN0b3JTZWFyY2hSZXN1bHQSDgoGRmlsZUlkGAEg",
            "ASgJEhAKCEZpbGVOYW1lGAIgASgJEg8KB1NuaXBwZXQYAyABKAkSDQoFU2Nv",
            "cmUYBCABKAISEgoKQ2h1bmtJbmRleBgFIAEoBRIUCgxSZXBvc2l0b3J5SWQY",
            "BiABKAkiogMKCUZpbGVDaHVuaxIMCgREYXRhGAEgASgMEg4KBk9mZnNldBgC",
            "IAEoAxIRCglUb3RhbFNpemUYAyABKAMSMwoIRmlsZU5hbWUYBCABKAsyHC5n",
            "b29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWVIAIgBARI2CgtDb250ZW50VHlw",
            "ZRgFIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJpbmdWYWx1ZUgBiAEBEi8K",
            "BFBhdGgYBiABKAsyHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWVIAogB",
            "ARIUCgxJc1N5c3RlbUZpbGUYByABKAgSNwoMUmVwb3NpdG9yeUlkGAggASgL",
            "MhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlSAOIAQESMwoIRm9sZGVy",
            "SWQYCSABKAsyHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWVIBIgBAUIL",
            "CglfRmlsZU5hbWVCDgoMX0NvbnRlbnRUeXBlQgcKBV9QYXRoQg8KDV9SZXBv",
            "c2l0b3J5SWRCCwoJX0ZvbGRlcklkImIKClNoYXJkQ2h1bmsSDAoERGF0YRgB",
            "IAEoDBIPCgdTaGFyZElkGAIgASgJEhIKClNoYXJkSW5kZXgYAyABKAUSDgoG",
            "T2Zmc2V0GAQgASgDEhEKCVRvdGFsU2l6ZRgFIAEoAyKVAQoOVXBsb2FkUmVz",
            "cG9uc2USDwoHU3VjY2VzcxgBIAEoCBItCgRGaWxlGAIgASgLMhouZGFpc2ku",
            "cHJvdG9zLnYxLkRyaXZlRmlsZUgAiAEBEjAKBUVycm9yGAMgASgLMhwuZ29v",
            "Z2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlSAGIAQFCBwoFX0ZpbGVCCAoGX0Vy",
            "cm9yIiEKD0Rvd25sb2FkUmVxdWVzdBIOCgZGaWxlSWQYASABKAkiogMKEExp",
            "c3RGaWxlc1JlcXVlc3QSLwoEUGF0aBgBIAEoCzIcLmdvb2dsZS5wcm90b2J1",
            "Zi5TdHJpbmdWYWx1ZUgAiAEBEjYKC1NlYXJjaFF1ZXJ5GAIgASgLMhwuZ29v",
            "Z2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlSAGIAQESGgoSSW5jbHVkZVN5c3Rl",
            "bUZpbGVzGAMgASgIEhAKCFBhZ2VTaXplGAQgASgFEjwKEUNvbnRpbnVhdGlv",
            "blRva2VuGAUgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlSAKI",
            "AQESNwoMUmVwb3NpdG9yeUlkGAYgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0",
            "cmluZ1ZhbHVlSAOIAQESMwoIRm9sZGVySWQYByABKAsyHC5nb29nbGUucHJv",
            "dG9idWYuU3RyaW5nVmFsdWVIBIgBAUIHCgVfUGF0aEIOCgxfU2VhcmNoUXVl",
            "cnlCFAoSX0NvbnRpbnVhdGlvblRva2VuQg8KDV9SZXBvc2l0b3J5SWRCCwoJ",
            "X0ZvbGRlcklkIt8CChFMaXN0RmlsZXNSZXNwb25zZRIpCgVGaWxlcxgBIAMo",
            "CzIaLmRhaXNpLnByb3Rvcy52MS5Ecml2ZUZpbGUSLQoHRm9sZGVycxgCIAMo",
            "CzIcLmRhaXNpLnByb3Rvcy52MS5Ecml2ZUZvbGRlchI8ChFDb250aW51YXRp",
            "b25Ub2tlbhgDIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJpbmdWYWx1ZUgA",
            "iAEBEi4KBkxpbWl0cxgEIAEoCzIeLmRhaXNpLnByb3Rvcy52MS5TdG9yYWdl",
            "TGltaXRzEjYKClN1YkZvbGRlcnMYBSADKAsyIi5kYWlzaS5wcm90b3MudjEu",
            "RHJpdmVGb2xkZXJSZWNvcmQSNAoKUmVwb3NpdG9yeRgGIAEoCzIgLmRhaXNp",
            "LnByb3Rvcy52MS5Ecml2ZVJlcG9zaXRvcnlCFAoSX0NvbnRpbnVhdGlvblRv",
            "a2VuIiMKEURlbGV0ZUZpbGVSZXF1ZXN0Eg4KBkZpbGVJZBgBIAEoCSIlChJE",
            "ZWxldGVGaWxlUmVzcG9uc2USDwoHU3VjY2VzcxgBIAEoCCJ2ChNWZWN0b3JT",
            "ZWFyY2hSZXF1ZXN0Eg0KBVF1ZXJ5GAEgASgJEgwKBFRvcEsYAiABKAUSGgoS",
            "SW5jbHVkZVN5c3RlbUZpbGVzGAMgASgIEg8KB0ZpbGVJZHMYBCADKAkSFQoN",
            "UmVwb3NpdG9yeUlkcxgFIAMoCSJMChRWZWN0b3JTZWFyY2hSZXNwb25zZRI0",
            "CgdSZXN1bHRzGAEgAygLMiMuZGFpc2kucHJvdG9zLnYxLlZlY3RvclNlYXJj",
            "aFJlc3VsdCJNChFGaWxlU2VhcmNoUmVxdWVzdBINCgVRdWVyeRgBIAEoCRIS",
            "CgpNYXhSZXN1bHRzGAIgASgFEhUKDVJlcG9zaXRvcnlJZHMYAyADKAkiPwoS",
            "RmlsZVNlYXJjaFJlc3BvbnNlEikKBUZpbGVzGAEgAygLMhouZGFpc2kucHJv",
            "dG9zLnYxLkRyaXZlRmlsZSInChdDcmVhdGVSZXBvc2l0b3J5UmVxdWVzdBIM",
            "CgROYW1lGAEgASgJIp0BChhDcmVhdGVSZXBvc2l0b3J5UmVzcG9uc2USDwoH",
            "U3VjY2VzcxgBIAEoCBI0CgpSZXBvc2l0b3J5GAIgASgLMiAuZGFpc2kucHJv",
            "dG9zLnYxLkRyaXZlUmVwb3NpdG9yeRIwCgVFcnJvchgDIAEoCzIcLmdvb2ds",
            "ZS5wcm90b2J1Zi5TdHJpbmdWYWx1ZUgAiAEBQggKBl9FcnJvciIvChdMaXN0",
            "UmVwb3NpdG9yaWVzUmVxdWVzdBIUCgxJbmNsdWRlVHJhc2gYASABKAgiUgoY",
            "TGlzdFJlcG9zaXRvcmllc1Jlc3BvbnNlEjYKDFJlcG9zaXRvcmllcxgBIAMo",
            "CzIgLmRhaXNpLnByb3Rvcy52MS5Ecml2ZVJlcG9zaXRvcnkiLwoXRGVsZXRl",
            "UmVwb3NpdG9yeVJlcXVlc3QSFAoMUmVwb3NpdG9yeUlkGAEgASgJImcKGERl",
            "bGV0ZVJlcG9zaXRvcnlSZXNwb25zZRIPCgdTdWNjZXNzGAEgASgIEjAKBUVy",
            "cm9yGAIgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlSACIAQFC",
            "CAoGX0Vycm9yImUKHEdyYW50UmVwb3NpdG9yeUFjY2Vzc1JlcXVlc3QSFAoM",
            "UmVwb3NpdG9yeUlkGAEgASgJEg4KBlVzZXJJZBgCIAEoCRIQCghVc2VyTmFt",
            "ZRgDIAEoCRINCgVJc0FwcBgEIAEoCCJsCh1HcmFudFJlcG9zaXRvcnlBY2Nl",
            "c3NSZXNwb25zZRIPCgdTdWNjZXNzGAEgASgIEjAKBUVycm9yGAIgASgLMhwu",
            "Z29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlSACIAQFCCAoGX0Vycm9yIkUK",
            "HVJldm9rZVJlcG9zaXRvcnlBY2Nlc3NSZXF1ZXN0EhQKDFJlcG9zaXRvcnlJ",
            "ZBgBIAEoCRIOCgZVc2VySWQYAiABKAkibQoeUmV2b2tlUmVwb3NpdG9yeUFj",
            "Y2Vzc1Jlc3BvbnNlEg8KB1N1Y2Nlc3MYASABKAgSMAoFRXJyb3IYAiABKAsy",
            "HC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWVIAIgBAUIICgZfRXJyb3Ii",
            "hwEKE0NyZWF0ZUZvbGRlclJlcXVlc3QSFAoMUmVwb3NpdG9yeUlkGAEgASgJ",
            "EgwKBE5hbWUYAiABKAkSOQoOUGFyZW50Rm9sZGVySWQYAyABKAsyHC5nb29n",
            "bGUucHJvdG9idWYuU3RyaW5nVmFsdWVIAIgBAUIRCg9fUGFyZW50Rm9sZGVy",
            "SWQilwEKFENyZWF0ZUZvbGRlclJlc3BvbnNlEg8KB1N1Y2Nlc3MYASABKAgS",
            "MgoGRm9sZGVyGAIgASgLMiIuZGFpc2kucHJvdG9zLnYxLkRyaXZlRm9sZGVy",
            "UmVjb3JkEjAKBUVycm9yGAMgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmlu",
            "Z1ZhbHVlSACIAQFCCAoGX0Vycm9yIicKE0RlbGV0ZUZvbGRlclJlcXVlc3QS",
            "EAoIRm9sZGVySWQYASABKAkiYwoURGVsZXRlRm9sZGVyUmVzcG9uc2USDwoH",
            "U3VjY2VzcxgBIAEoCBIwCgVFcnJvchgCIAEoCzIcLmdvb2dsZS5wcm90b2J1",
            "Zi5TdHJpbmdWYWx1ZUgAiAEBQggKBl9FcnJvciKLAQoPTW92ZUZpbGVSZXF1",
            "ZXN0Eg4KBkZpbGVJZBgBIAEoCRIaChJUYXJnZXRSZXBvc2l0b3J5SWQYAiAB",
            "KAkSOQoOVGFyZ2V0Rm9sZGVySWQYAyABKAsyHC5nb29nbGUucHJvdG9idWYu",
            "U3RyaW5nVmFsdWVIAIgBAUIRCg9fVGFyZ2V0Rm9sZGVySWQiXwoQTW92ZUZp",
            "bGVSZXNwb25zZRIPCgdTdWNjZXNzGAEgASgIEjAKBUVycm9yGAIgASgLMhwu",
            "Z29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlSACIAQFCCAoGX0Vycm9yIiQK",
            "EExpc3RUcmFzaFJlcXVlc3QSEAoIUGFnZVNpemUYASABKAUiPgoRTGlzdFRy",
            "YXNoUmVzcG9uc2USKQoFRmlsZXMYASADKAsyGi5kYWlzaS5wcm90b3MudjEu",
            "RHJpdmVGaWxlIikKF1Jlc3RvcmVGcm9tVHJhc2hSZXF1ZXN0Eg4KBkZpbGVJ",
            "ZBgBIAEoCSJnChhSZXN0b3JlRnJvbVRyYXNoUmVzcG9uc2USDwoHU3VjY2Vz",
            "cxgBIAEoCBIwCgVFcnJvchgCIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJp",
            "bmdWYWx1ZUgAiAEBQggKBl9FcnJvciITChFFbXB0eVRyYXNoUmVxdWVzdCI7",
            "ChJFbXB0eVRyYXNoUmVzcG9uc2USDwoHU3VjY2VzcxgBIAEoCBIUCgxEZWxl",
            "dGVkQ291bnQYAiABKAUiJwoVR2V0RmlsZVByZXZpZXdSZXF1ZXN0Eg4KBkZp",
            "bGVJZBgBIAEoCSJbChZHZXRGaWxlUHJldmlld1Jlc3BvbnNlEhMKC1ByZXZp",
            "ZXdIdG1sGAEgASgJEhoKElByZXZpZXdDb250ZW50VHlwZRgCIAEoCRIQCghS",
            "YXdCeXRlcxgDIAEoDCIgCh5HZXRBY2NvdW50RHJpdmVTZXR0aW5nc1JlcXVl",
            "c3QiSwofR2V0QWNjb3VudERyaXZlU2V0dGluZ3NSZXNwb25zZRIoCiBSZXN0",
            "cmljdEZvbGRlckNyZWF0aW9uVG9NYW5hZ2VycxgBIAEoCCJKCh5TZXRBY2Nv",
            "dW50RHJpdmVTZXR0aW5nc1JlcXVlc3QSKAogUmVzdHJpY3RGb2xkZXJDcmVh",
            "dGlvblRvTWFuYWdlcnMYASABKAgiMgofU2V0QWNjb3VudERyaXZlU2V0dGlu",
            "Z3NSZXNwb25zZRIPCgdTdWNjZXNzGAEgASgIKr8BCg9Ecml2ZUZpbGVTdGF0",
            "dXMSGQoVRHJpdmVGaWxlU3RhdHVzQWN0aXZlEAASGwoXRHJpdmVGaWxlU3Rh",
            "dHVzQXJjaGl2ZWQQARIcChhEcml2ZUZpbGVTdGF0dXNVcGxvYWRpbmcQAhId",
            "ChlEcml2ZUZpbGVTdGF0dXNQcm9jZXNzaW5nEAMSGwoXRHJpdmVGaWxlU3Rh",
            "dHVzRGVncmFkZWQQBBIaChZEcml2ZUZpbGVTdGF0dXNUcmFzaGVkEAUqeQoO",
            "UmVwb3NpdG9yeVR5cGUSGQoVUmVwb3NpdG9yeVR5cGVBY2NvdW50EAASFwoT",
            "UmVwb3NpdG9yeVR5cGVUcmFzaBABEhkKFVJlcG9zaXRvcnlUeXBlUHJpdmF0",
            "ZRACEhgKFFJlcG9zaXRvcnlUeXBlQ3VzdG9tEANiBnByb3RvMw=="));
      // The second argument lists the descriptors this file imports, Timestamp first and wrappers
      // second. They must correspond to the dependencies recorded in the bytes, or building fails.
      // In the type info, the first array names the top-level enums and the null means no
      // extensions. Each nested entry gives the type, its parser, property names in field order
      // and oneof names. The library pairs entries with messages, and names with fields, by
      // position. For example, DriveFile lists 19 property names and two oneof names, while
      // FileChunk lists nine and five. A null names array, as for EmptyTrashRequest, means a
      // message with no fields, and a null oneof array means none.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.WrappersReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] { typeof(DriveFileStatus), typeof(RepositoryType), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(DriveFile), DriveFile.Parser, new[]{ "Id", "AccountId", "Name", "Path", "SizeBytes", "ContentType", "Sha256Hash", "DateCreated", "DateModified", "IsSystemFile", "Status", "Description", "Tags", "ErasureConfig", "RepositoryId", "FolderId", "CreatedByUserId", "CreatedByUserName", "TrashInfo" }, new[]{ "Description", "TrashInfo" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(DriveRepository), DriveRepository.Parser, new[]{ "Id", "AccountId", "Name", "Type", "CreatedByUserId", "CreatedByUserName", "DateCreated", "DateModified", "TotalSizeBytes", "FileCount", "AccessList", "RestrictFolderCreationToManagers" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(RepositoryAccess), RepositoryAccess.Parser, new[]{ "UserId", "UserName", "IsApp", "GrantedByUserId", "DateGranted" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(DriveFolderRecord), DriveFolderRecord.Parser, new[]{ "Id", "AccountId", "RepositoryId", "Name", "ParentFolderId", "FullPath", "CreatedByUserId", "CreatedByUserName", "DateCreated", "DateModified", "FileCount", "TotalSizeBytes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(TrashEntry), TrashEntry.Parser, new[]{ "OriginalRepositoryId", "OriginalRepositoryName", "OriginalFolderId", "OriginalPath", "DateTrashed", "TrashedByUserId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(DriveFolder), DriveFolder.Parser, new[]{ "Path", "Name", "FileCount", "TotalSizeBytes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ErasureCodingConfig), ErasureCodingConfig.Parser, new[]{ "DataShards", "ParityShards" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ShardInfo), ShardInfo.Parser, new[]{ "ShardId", "FileId", "ShardIndex", "HostId", "SizeBytes", "IsParity" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(StorageLimits), StorageLimits.Parser, new[]{ "MaxFileSizeBytes", "MaxTotalStorageBytes", "UsedStorageBytes", "MaxFileCount", "DefaultErasureConfig" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(VectorSearchResult), VectorSearchResult.Parser, new[]{ "FileId", "FileName", "Snippet", "Score", "ChunkIndex", "RepositoryId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(FileChunk), FileChunk.Parser, new[]{ "Data", "Offset", "TotalSize", "FileName", "ContentType", "Path", "IsSystemFile", "RepositoryId", "FolderId" }, new[]{ "FileName", "ContentType", "Path", "RepositoryId", "FolderId" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ShardChunk), ShardChunk.Parser, new[]{ "Data", "ShardId", "ShardIndex", "Offset", "TotalSize" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(UploadResponse), UploadResponse.Parser, new[]{ "Success", "File", "Error" }, new[]{ "File", "Error" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(DownloadRequest), DownloadRequest.Parser, new[]{ "FileId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ListFilesRequest), ListFilesRequest.Parser, new[]{ "Path", "SearchQuery", "IncludeSystemFiles", "PageSize", "ContinuationToken", "RepositoryId", "FolderId" }, new[]{ "Path", "SearchQuery", "ContinuationToken", "RepositoryId", "FolderId" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ListFilesResponse), ListFilesResponse.Parser, new[]{ "Files", "Folders", "ContinuationToken", "Limits", "SubFolders", "Repository" }, new[]{ "ContinuationToken" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(DeleteFileRequest), DeleteFileRequest.Parser, new[]{ "FileId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(DeleteFileResponse), DeleteFileResponse.Parser, new[]{ "Success" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(VectorSearchRequest), VectorSearchRequest.Parser, new[]{ "Query", "TopK", "IncludeSystemFiles", "FileIds", "RepositoryIds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(VectorSearchResponse), VectorSearchResponse.Parser, new[]{ "Results" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(FileSearchRequest), FileSearchRequest.Parser, new[]{ "Query", "MaxResults", "RepositoryIds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(FileSearchResponse), FileSearchResponse.Parser, new[]{ "Files" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(CreateRepositoryRequest), CreateRepositoryRequest.Parser, new[]{ "Name" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(CreateRepositoryResponse), CreateRepositoryResponse.Parser, new[]{ "Success", "Repository", "Error" }, new[]{ "Error" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ListRepositoriesRequest), ListRepositoriesRequest.Parser, new[]{ "IncludeTrash" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ListRepositoriesResponse), ListRepositoriesResponse.Parser, new[]{ "Repositories" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(DeleteRepositoryRequest), DeleteRepositoryRequest.Parser, new[]{ "RepositoryId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(DeleteRepositoryResponse), DeleteRepositoryResponse.Parser, new[]{ "Success", "Error" }, new[]{ "Error" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(GrantRepositoryAccessRequest), GrantRepositoryAccessRequest.Parser, new[]{ "RepositoryId", "UserId", "UserName", "IsApp" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(GrantRepositoryAccessResponse), GrantRepositoryAccessResponse.Parser, new[]{ "Success", "Error" }, new[]{ "Error" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(RevokeRepositoryAccessRequest), RevokeRepositoryAccessRequest.Parser, new[]{ "RepositoryId", "UserId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(RevokeRepositoryAccessResponse), RevokeRepositoryAccessResponse.Parser, new[]{ "Success", "Error" }, new[]{ "Error" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(CreateFolderRequest), CreateFolderRequest.Parser, new[]{ "RepositoryId", "Name", "ParentFolderId" }, new[]{ "ParentFolderId" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(CreateFolderResponse), CreateFolderResponse.Parser, new[]{ "Success", "Folder", "Error" }, new[]{ "Error" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(DeleteFolderRequest), DeleteFolderRequest.Parser, new[]{ "FolderId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(DeleteFolderResponse), DeleteFolderResponse.Parser, new[]{ "Success", "Error" }, new[]{ "Error" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(MoveFileRequest), MoveFileRequest.Parser, new[]{ "FileId", "TargetRepositoryId", "TargetFolderId" }, new[]{ "TargetFolderId" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(MoveFileResponse), MoveFileResponse.Parser, new[]{ "Success", "Error" }, new[]{ "Error" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ListTrashRequest), ListTrashRequest.Parser, new[]{ "PageSize" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ListTrashResponse), ListTrashResponse.Parser, new[]{ "Files" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(RestoreFromTrashRequest), RestoreFromTrashRequest.Parser, new[]{ "FileId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(RestoreFromTrashResponse), RestoreFromTrashResponse.Parser, new[]{ "Success", "Error" }, new[]{ "Error" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(EmptyTrashRequest), EmptyTrashRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(EmptyTrashResponse), EmptyTrashResponse.Parser, new[]{ "Success", "DeletedCount" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(GetFilePreviewRequest), GetFilePreviewRequest.Parser, new[]{ "FileId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(GetFilePreviewResponse), GetFilePreviewResponse.Parser, new[]{ "PreviewHtml", "PreviewContentType", "RawBytes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(GetAccountDriveSettingsRequest), GetAccountDriveSettingsRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(GetAccountDriveSettingsResponse), GetAccountDriveSettingsResponse.Parser, new[]{ "RestrictFolderCreationToManagers" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(SetAccountDriveSettingsRequest), SetAccountDriveSettingsRequest.Parser, new[]{ "RestrictFolderCreationToManagers" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(SetAccountDriveSettingsResponse), SetAccountDriveSettingsResponse.Parser, new[]{ "Success" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
