/*
 * Defines two protocol-buffer message classes: a vector search hit and a chunk of file bytes. The
 * hit carries file identity, a text snippet, a float score, a chunk index and a repository id. The
 * chunk carries bytes, an offset, a total size and optional metadata strings. In each class,
 * InternalWriteTo and CalculateSize must agree on which fields appear, and InternalMergeFrom reads
 * tags back into the same fields. Unrecognized tags go into an unknown-field set that is compared,
 * hashed, sized and written again, so it survives a round trip. Plain fields equal to their
 * default are neither written, hashed nor merged, while FileChunk's metadata strings may be null
 * and are written whenever they are non-null.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Protos.V1 {

#region Messages
[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
[global::System.Diagnostics.CodeAnalysis.SuppressMessage("ApiDesign", "RS0016:Add public types and members to the declared API", Justification = "Generated code.")]
public sealed partial class VectorSearchResult : pb::IMessage<VectorSearchResult>
    , pb::IBufferMessage
{
  /// <summary>
  /// One shared parser for the type; its factory yields an empty instance that ParseFrom calls fill
  /// through InternalMergeFrom.
  /// </summary>
  private static readonly pb::MessageParser<VectorSearchResult> _parser = new pb::MessageParser<VectorSearchResult>(() => new VectorSearchResult());
  /// <summary>
  /// Holds fields whose tag no case in InternalMergeFrom handles; stays null until one is read or
  /// merged, and takes part in equality, hashing, size and output.
  /// </summary>
  private pb::UnknownFieldSet _unknownFields;

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public static pb::MessageParser<VectorSearchResult> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public static pbr::MessageDescriptor Descriptor {
    // Position 9 in the message list of DriveModelsReflection.Descriptor; the index has to match
    // that list's order or reflection reports the wrong type.
    get { return global::Elvitia.Protos.V1.DriveModelsReflection.Descriptor.MessageTypes[9]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public VectorSearchResult() {
    // OnConstruction is a partial hook; with no implementing part the language drops the call
    // entirely.
    OnConstruction();
  }

  partial void OnConstruction();

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public VectorSearchResult(VectorSearchResult other) : this() {
    // Strings are immutable, so sharing references gives a full copy; only the unknown-field set
    // is cloned so the two messages never share that mutable object.
    fileId_ = other.fileId_;
    fileName_ = other.fileName_;
    snippet_ = other.snippet_;
    score_ = other.score_;
    chunkIndex_ = other.chunkIndex_;
    repositoryId_ = other.repositoryId_;
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public VectorSearchResult Clone() {
    return new VectorSearchResult(this);
  }

  /// <summary>Field number for the "file_id" field.</summary>
  public const int FileIdFieldNumber = 1;
  /// <summary>
  /// Starts as "" and the setter throws on null, so FileId is never null; GetHashCode,
  /// InternalWriteTo and CalculateSize read .Length without a null check because of this.
  /// </summary>
  private string fileId_ = "";
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public string FileId {
    get { return fileId_; }
    set {
      fileId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "file_name" field.</summary>
  public const int FileNameFieldNumber = 2;
  private string fileName_ = "";
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public string FileName {
    get { return fileName_; }
    set {
      fileName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "snippet" field.</summary>
  public const int SnippetFieldNumber = 3;
  private string snippet_ = "";
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public string Snippet {
    get { return snippet_; }
    set {
      snippet_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "score" field.</summary>
  public const int ScoreFieldNumber = 4;
  /// <summary>
  /// A plain float with no null state; 0 counts as unset and is skipped on output.
  /// </summary>
  private float score_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public float Score {
    get { return score_; }
    set {
      score_ = value;
    }
  }

  /// <summary>Field number for the "chunk_index" field.</summary>
  public const int ChunkIndexFieldNumber = 5;
  private int chunkIndex_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public int ChunkIndex {
    get { return chunkIndex_; }
    set {
      chunkIndex_ = value;
    }
  }

  /// <summary>Field number for the "repository_id" field.</summary>
  public const int RepositoryIdFieldNumber = 6;
  private string repositoryId_ = "";
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public string RepositoryId {
    get { return repositoryId_; }
    set {
      repositoryId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public override bool Equals(object other) {
    // Any object that is not a VectorSearchResult becomes null through the cast and compares
    // unequal.
    return Equals(other as VectorSearchResult);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public bool Equals(VectorSearchResult other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    if (FileId != other.FileId) return false;
    if (FileName != other.FileName) return false;
    if (Snippet != other.Snippet) return false;
    // Compares the float bit patterns rather than using ==, so a NaN equals a NaN with the same
    // bits, while 0.0 and -0.0 differ.
    if (!pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(Score, other.Score)) return false;
    if (ChunkIndex != other.ChunkIndex) return false;
    if (RepositoryId != other.RepositoryId) return false;
    // The static object.Equals treats two null sets as equal, so messages without unknown fields
    // match.
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public override int GetHashCode() {
    // XOR starts from 1 and skips default-valued fields, so two messages that compare equal also
    // produce the same hash.
    int hash = 1;
    if (FileId.Length != 0) hash ^= FileId.GetHashCode();
    if (FileName.Length != 0) hash ^= FileName.GetHashCode();
    if (Snippet.Length != 0) hash ^= Snippet.GetHashCode();
    if (Score != 0F) hash ^= pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(Score);
    if (ChunkIndex != 0) hash ^= ChunkIndex.GetHashCode();
    if (RepositoryId.Length != 0) hash ^= RepositoryId.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public override string ToString() {
    // Renders the message as diagnostic JSON, mainly for debugger display through the
    // DebuggerDisplay attribute.
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public void WriteTo(pb::CodedOutputStream output) {
    // Hands the stream to WriteRawMessage, which reaches InternalWriteTo through IBufferMessage.
    output.WriteRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    // Tag 10 is field 1 shifted left three bits with wire type 2 (length-delimited); an empty
    // string is omitted, and a reader that sees nothing keeps the "" default.
    if (FileId.Length != 0) {
      output.WriteRawTag(10);
      output.WriteString(FileId);
    }
    if (FileName.Length != 0) {
      output.WriteRawTag(18);
      output.WriteString(FileName);
    }
    if (Snippet.Length != 0) {
      output.WriteRawTag(26);
      output.WriteString(Snippet);
    }
    if (Score != 0F) {
      // Tag 37 is field 4 with wire type 5, a fixed 4-byte value; a NaN score is not equal to 0F,
      // so it is written.
      output.WriteRawTag(37);
      output.WriteFloat(Score);
    }
    if (ChunkIndex != 0) {
      // Tag 40 is field 5 with wire type 0 (varint); a negative ChunkIndex is sign-extended and
      // takes ten bytes.
      output.WriteRawTag(40);
      output.WriteInt32(ChunkIndex);
    }
    if (RepositoryId.Length != 0) {
      output.WriteRawTag(50);
      output.WriteString(RepositoryId);
    }
    if (_unknownFields != null) {
      // Unknown fields are written after the known ones, in the form they were read, so data this
      // class cannot interpret is passed on.
      _unknownFields.WriteTo(ref output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public int CalculateSize() {
    // Mirrors InternalWriteTo field by field; each tag costs one byte because the field numbers
    // are small enough to fit a one-byte tag.
    int size = 0;
    if (FileId.Length != 0) {
      // ComputeStringSize counts the length prefix plus the UTF-8 bytes; for "abc" that is 1 + 3,
      // so the field costs 1 + 4 = 5 bytes.
      size += 1 + pb::CodedOutputStream.ComputeStringSize(FileId);
    }
    if (FileName.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(FileName);
    }
    if (Snippet.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(Snippet);
    }
    if (Score != 0F) {
      // One tag byte plus exactly four bytes for the float, whatever its value.
      size += 1 + 4;
    }
    if (ChunkIndex != 0) {
      // Varint length depends on the value: ChunkIndex 300 needs two bytes, so this adds 3.
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(ChunkIndex);
    }
    if (RepositoryId.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(RepositoryId);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public void MergeFrom(VectorSearchResult other) {
    // A null source leaves this message unchanged instead of throwing.
    if (other == null) {
      return;
    }
    // Only non-default values overwrite, so a merge can never clear a field back to "" or 0;
    // assign the property directly to do that.
    if (other.FileId.Length != 0) {
      FileId = other.FileId;
    }
    if (other.FileName.Length != 0) {
      FileName = other.FileName;
    }
    if (other.Snippet.Length != 0) {
      Snippet = other.Snippet;
    }
    if (other.Score != 0F) {
      Score = other.Score;
    }
    if (other.ChunkIndex != 0) {
      ChunkIndex = other.ChunkIndex;
    }
    if (other.RepositoryId.Length != 0) {
      RepositoryId = other.RepositoryId;
    }
    // Unknown fields from both sides are combined rather than replaced.
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public void MergeFrom(pb::CodedInputStream input) {
    // Parses into this existing instance, so fields already set stay unless the stream carries
    // that field again.
    input.ReadRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    // ReadTag yields 0 at the end of the input or of the current message's length limit, which
    // ends the loop.
    while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 closes a group; returning lets an enclosing group reader consume the tag.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // A tag that matches no case is kept raw, including a known field number sent with
            // another wire type: field 4 as a varint arrives as tag 32, not 37, and lands here.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If a field appears more than once, the last value read wins.
            FileId = input.ReadString();
            break;
          }
          case 18: {
            FileName = input.ReadString();
            break;
          }
          case 26: {
            Snippet = input.ReadString();
            break;
          }
          case 37: {
            Score = input.ReadFloat();
            break;
          }
          case 40: {
            ChunkIndex = input.ReadInt32();
            break;
          }
          case 50: {
            RepositoryId = input.ReadString();
            break;
          }
      }
    }
  }
}

[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
[global::System.Diagnostics.CodeAnalysis.SuppressMessage("ApiDesign", "RS0016:Add public types and members to the declared API", Justification = "Generated code.")]
public sealed partial class FileChunk : pb::IMessage<FileChunk>
    , pb::IBufferMessage
{
  /// <summary>
  /// Shared parser for FileChunk, built the same way as the one above.
  /// </summary>
  private static readonly pb::MessageParser<FileChunk> _parser = new pb::MessageParser<FileChunk>(() => new FileChunk());
  private pb::UnknownFieldSet _unknownFields;

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public static pb::MessageParser<FileChunk> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public static pbr::MessageDescriptor Descriptor {
    // Position 10 in the same message list as VectorSearchResult's descriptor.
    get { return global::Elvitia.Protos.V1.DriveModelsReflection.Descriptor.MessageTypes[10]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public FileChunk() {
    OnConstruction();
  }

  partial void OnConstruction();

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public FileChunk(FileChunk other) : this() {
    // ByteString is immutable, so the reference is shared; the metadata strings go through their
    // setters, which accept null and so copy absence as well.
    data_ = other.data_;
    offset_ = other.offset_;
    totalSize_ = other.totalSize_;
    FileName = other.FileName;
    ContentType = other.ContentType;
    Path = other.Path;
    isSystemFile_ = other.isSystemFile_;
    RepositoryId = other.RepositoryId;
    FolderId = other.FolderId;
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public FileChunk Clone() {
    return new FileChunk(this);
  }

  /// <summary>Field number for the "data" field.</summary>
  public const int DataFieldNumber = 1;
  /// <summary>
  /// Defaults to ByteString.Empty and the setter rejects null, so Data.Length is safe to read
  /// throughout.
  /// </summary>
  private pb::ByteString data_ = pb::ByteString.Empty;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public pb::ByteString Data {
    get { return data_; }
    set {
      data_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "offset" field.</summary>
  public const int OffsetFieldNumber = 2;
  /// <summary>
  /// A byte position as a signed 64-bit value; 0 is the default and is not written.
  /// </summary>
  private long offset_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public long Offset {
    get { return offset_; }
    set {
      offset_ = value;
    }
  }

  /// <summary>Field number for the "total_size" field.</summary>
  public const int TotalSizeFieldNumber = 3;
  private long totalSize_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public long TotalSize {
    get { return totalSize_; }
    set {
      totalSize_ = value;
    }
  }

  /// <summary>Field number for the "file_name" field.</summary>
  public const int FileNameFieldNumber = 4;
  /// <summary>
  /// Encodes the file name as a string wrapper message under tag 34 (field 4, length-delimited),
  /// which lets an absent value (null) be told apart from a present empty one ("").
  /// </summary>
  private static readonly pb::FieldCodec<string> _single_fileName_codec = pb::FieldCodec.ForClassWrapper<string>(34);
  /// <summary>
  /// Null means the field is absent; unlike the string fields of VectorSearchResult, the setter
  /// accepts null.
  /// </summary>
  private string fileName_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public string FileName {
    get { return fileName_; }
    set {
      fileName_ = value;
    }
  }

  /// <summary>Field number for the "content_type" field.</summary>
  public const int ContentTypeFieldNumber = 5;
  private static readonly pb::FieldCodec<string> _single_contentType_codec = pb::FieldCodec.ForClassWrapper<string>(42);
  private string contentType_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public string ContentType {
    get { return contentType_; }
    set {
      contentType_ = value;
    }
  }

  /// <summary>Field number for the "path" field.</summary>
  public const int PathFieldNumber = 6;
  private static readonly pb::FieldCodec<string> _single_path_codec = pb::FieldCodec.ForClassWrapper<string>(50);
  private string path_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public string Path {
    get { return path_; }
    set {
      path_ = value;
    }
  }

  /// <summary>Field number for the "is_system_file" field.</summary>
  public const int IsSystemFileFieldNumber = 7;
  /// <summary>
  /// False is the default and is never written, so a reader cannot tell false from absent.
  /// </summary>
  private bool isSystemFile_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public bool IsSystemFile {
    get { return isSystemFile_; }
    set {
      isSystemFile_ = value;
    }
  }

  /// <summary>Field number for the "repository_id" field.</summary>
  public const int RepositoryIdFieldNumber = 8;
  private static readonly pb::FieldCodec<string> _single_repositoryId_codec = pb::FieldCodec.ForClassWrapper<string>(66);
  private string repositoryId_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public string RepositoryId {
    get { return repositoryId_; }
    set {
      repositoryId_ = value;
    }
  }

  /// <summary>Field number for the "folder_id" field.</summary>
  public const int FolderIdFieldNumber = 9;
  private static readonly pb::FieldCodec<string> _single_folderId_codec = pb::FieldCodec.ForClassWrapper<string>(74);
  private string folderId_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public string FolderId {
    get { return folderId_; }
    set {
      folderId_ = value;
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public override bool Equals(object other) {
    return Equals(other as FileChunk);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public bool Equals(FileChunk other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // ByteString overloads the operators to compare contents, so two chunks with equal bytes in
    // separate buffers are equal.
    if (Data != other.Data) return false;
    if (Offset != other.Offset) return false;
    if (TotalSize != other.TotalSize) return false;
    // String comparison keeps null and "" distinct, matching the absent-versus-empty meaning of
    // the wrapper fields.
    if (FileName != other.FileName) return false;
    if (ContentType != other.ContentType) return false;
    if (Path != other.Path) return false;
    if (IsSystemFile != other.IsSystemFile) return false;
    if (RepositoryId != other.RepositoryId) return false;
    if (FolderId != other.FolderId) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public override int GetHashCode() {
    int hash = 1;
    if (Data.Length != 0) hash ^= Data.GetHashCode();
    if (Offset != 0L) hash ^= Offset.GetHashCode();
    if (TotalSize != 0L) hash ^= TotalSize.GetHashCode();
    // Checks the backing field for null before hashing, since these properties may legitimately be
    // null.
    if (fileName_ != null) hash ^= FileName.GetHashCode();
    if (contentType_ != null) hash ^= ContentType.GetHashCode();
    if (path_ != null) hash ^= Path.GetHashCode();
    if (IsSystemFile != false) hash ^= IsSystemFile.GetHashCode();
    if (repositoryId_ != null) hash ^= RepositoryId.GetHashCode();
    if (folderId_ != null) hash ^= FolderId.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public void WriteTo(pb::CodedOutputStream output) {
    output.WriteRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    if (Data.Length != 0) {
      output.WriteRawTag(10);
      output.WriteBytes(Data);
    }
    if (Offset != 0L) {
      output.WriteRawTag(16);
      output.WriteInt64(Offset);
    }
    if (TotalSize != 0L) {
      output.WriteRawTag(24);
      output.WriteInt64(TotalSize);
    }
    // Written whenever non-null, even when empty: a present "" costs two bytes, tag 34 then length
    // 0, because an empty wrapper has no inner field.
    if (fileName_ != null) {
      _single_fileName_codec.WriteTagAndValue(ref output, FileName);
    }
    if (contentType_ != null) {
      _single_contentType_codec.WriteTagAndValue(ref output, ContentType);
    }
    if (path_ != null) {
      _single_path_codec.WriteTagAndValue(ref output, Path);
    }
    if (IsSystemFile != false) {
      // Tag 56 is field 7 with wire type 0; true is written as a single varint byte.
      output.WriteRawTag(56);
      output.WriteBool(IsSystemFile);
    }
    if (repositoryId_ != null) {
      _single_repositoryId_codec.WriteTagAndValue(ref output, RepositoryId);
    }
    if (folderId_ != null) {
      _single_folderId_codec.WriteTagAndValue(ref output, FolderId);
    }
    // Unknown fields come last, as in VectorSearchResult.
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public int CalculateSize() {
    int size = 0;
    if (Data.Length != 0) {
      // ComputeBytesSize counts the varint length plus the bytes; a 1000-byte chunk needs a 2-byte
      // length, so this adds 1 + 2 + 1000 = 1003.
      size += 1 + pb::CodedOutputStream.ComputeBytesSize(Data);
    }
    if (Offset != 0L) {
      size += 1 + pb::CodedOutputStream.ComputeInt64Size(Offset);
    }
    if (TotalSize != 0L) {
      size += 1 + pb::CodedOutputStream.ComputeInt64Size(TotalSize);
    }
    if (fileName_ != null) {
      // CalculateSizeWithTag counts the tag, the wrapper's length prefix and its inner string
      // field, matching what WriteTagAndValue emits.
      size += _single_fileName_codec.CalculateSizeWithTag(FileName);
    }
    if (contentType_ != null) {
      size += _single_contentType_codec.CalculateSizeWithTag(ContentType);
    }
    if (path_ != null) {
      size += _single_path_codec.CalculateSizeWithTag(Path);
    }
    if (IsSystemFile != false) {
      // One tag byte plus one byte for the bool.
      size += 1 + 1;
    }
    if (repositoryId_ != null) {
      size += _single_repositoryId_codec.CalculateSizeWithTag(RepositoryId);
    }
    if (folderId_ != null) {
      size += _single_folderId_codec.CalculateSizeWithTag(FolderId);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public void MergeFrom(FileChunk other) {
    // A null source is ignored, as in VectorSearchResult.
    if (other == null) {
      return;
    }
    if (other.Data.Length != 0) {
      Data = other.Data;
    }
    if (other.Offset != 0L) {
      Offset = other.Offset;
    }
    if (other.TotalSize != 0L) {
      TotalSize = other.TotalSize;
    }
    if (other.fileName_ != null) {
      // A present value from the source is taken when this side is absent or when the source value
      // is non-empty: this "a.txt" with source "" stays "a.txt", while this null with source ""
      // becomes "".
      if (fileName_ == null || other.FileName != "") {
        FileName = other.FileName;
      }
    }
    if (other.contentType_ != null) {
      if (contentType_ == null || other.ContentType != "") {
        ContentType = other.ContentType;
      }
    }
    if (other.path_ != null) {
      if (path_ == null || other.Path != "") {
        Path = other.Path;
      }
    }
    // Only true is copied, so merging cannot reset IsSystemFile to false.
    if (other.IsSystemFile != false) {
      IsSystemFile = other.IsSystemFile;
    }
    if (other.repositoryId_ != null) {
      if (repositoryId_ == null || other.RepositoryId != "") {
        RepositoryId = other.RepositoryId;
      }
    }
    if (other.folderId_ != null) {
      if (folderId_ == null || other.FolderId != "") {
        FolderId = other.FolderId;
      }
    }
    // Unknown fields from both messages are combined.
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public void MergeFrom(pb::CodedInputStream input) {
    // Reads into this instance through ReadRawMessage and InternalMergeFrom, like the
    // VectorSearchResult overload.
    input.ReadRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    // Same tag loop as VectorSearchResult: 0 ends input and wire type 4 ends a group.
    while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Replaces rather than appends, so a repeated data field keeps only its last bytes.
            Data = input.ReadBytes();
            break;
          }
          case 16: {
            // Offset is a plain varint int64; a negative value takes ten bytes.
            Offset = input.ReadInt64();
            break;
          }
          case 24: {
            TotalSize = input.ReadInt64();
            break;
          }
          case 34: {
            // Decodes the wrapper message into a string, then applies the merge rule: it replaces
            // an absent value, or any value when the read string is non-empty.
            string value = _single_fileName_codec.Read(ref input);
            if (fileName_ == null || value != "") {
              FileName = value;
            }
            break;
          }
          case 42: {
            string value = _single_contentType_codec.Read(ref input);
            if (contentType_ == null || value != "") {
              ContentType = value;
            }
            break;
          }
          case 50: {
            string value = _single_path_codec.Read(ref input);
            if (path_ == null || value != "") {
              Path = value;
            }
            break;
          }
          case 56: {
            // Any non-zero varint decodes as true.
            IsSystemFile = input.ReadBool();
            break;
          }
          case 66: {
            // Same absent-or-non-empty rule as the other wrapper fields.
            string value = _single_repositoryId_codec.Read(ref input);
            if (repositoryId_ == null || value != "") {
              RepositoryId = value;
            }
            break;
          }
          case 74: {
            // Same rule for the folder id; tag 74 is field 9, length-delimited.
            string value = _single_folderId_codec.Read(ref input);
            if (folderId_ == null || value != "") {
              FolderId = value;
            }
            break;
          }
      }
    }
  }
}

#endregion

}

#endregion Designer generated code
