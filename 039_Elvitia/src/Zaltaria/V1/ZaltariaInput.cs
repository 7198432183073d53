/*
 * Holds one user input event for a session and converts it to and from the protobuf binary wire
 * format. The event carries a sequence number, a layout generation and a screen id, and its Type
 * picks a pointer, wheel, key, text, display, focus or bounds action. The event data is image and
 * physical coordinates, canvas scale, button, modifiers, key, text and wheel deltas.
 * InternalWriteTo, CalculateSize and InternalMergeFrom walk the same fields in field-number order
 * and skip any scalar equal to its default, so an unset, zero or empty value costs no bytes. PhysX
 * and PhysY instead keep a presence bit in _hasBits0, so an explicit zero is still written, read
 * back and merged. Tags this type does not handle are kept in _unknownFields and written back out
 * after the known fields.
 */
#nullable disable
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
namespace Elvitia.Zaltaria.V1 {

  #region Messages
  /// <summary>The input-injection leg, one message per user event.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class ZaltariaInput : pb::IMessage<ZaltariaInput>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Each parse goes through this parser, which starts from a fresh empty instance built by the
    /// lambda.
    /// </summary>
    private static readonly pb::MessageParser<ZaltariaInput> _parser = new pb::MessageParser<ZaltariaInput>(() => new ZaltariaInput());
    /// <summary>
    /// Stays null until a tag this type does not handle is read; every user null-checks it or
    /// passes it to UnknownFieldSet helpers.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Bit 1 records that PhysX was set and bit 2 that PhysY was set; no other field has a presence
    /// bit.
    /// </summary>
    private int _hasBits0;

    /// <summary>Field number for the "session_id" field.</summary>
    public const int SessionIdFieldNumber = 1;
    private string sessionId_ = "";
    /// <summary>Field number for the "seq" field.</summary>
    public const int SeqFieldNumber = 2;
    private ulong seq_;
    /// <summary>Field number for the "layout_generation" field.</summary>
    public const int LayoutGenerationFieldNumber = 3;
    private ulong layoutGeneration_;
    /// <summary>Field number for the "screen_id" field.</summary>
    public const int ScreenIdFieldNumber = 4;
    private string screenId_ = "";
    /// <summary>Field number for the "type" field.</summary>
    public const int TypeFieldNumber = 5;
    /// <summary>
    /// Move is value 0, the enum default, which is why a Move event writes no type tag and every
    /// default check compares against Move.
    /// </summary>
    private global::Elvitia.Zaltaria.V1.ZaltariaInput.Types.Type type_ = global::Elvitia.Zaltaria.V1.ZaltariaInput.Types.Type.Move;
    /// <summary>Field number for the "image_x" field.</summary>
    public const int ImageXFieldNumber = 6;
    private double imageX_;
    /// <summary>Field number for the "image_y" field.</summary>
    public const int ImageYFieldNumber = 7;
    private double imageY_;
    /// <summary>Field number for the "phys_x" field.</summary>
    public const int PhysXFieldNumber = 8;
    /// <summary>
    /// Returned by the PhysX getter whenever bit 1 is clear, whatever physX_ still holds.
    /// </summary>
    private readonly static int PhysXDefaultValue = 0;
    private int physX_;
    /// <summary>Field number for the "phys_y" field.</summary>
    public const int PhysYFieldNumber = 9;
    private readonly static int PhysYDefaultValue = 0;
    private int physY_;
    /// <summary>Field number for the "canvas_scale_x" field.</summary>
    public const int CanvasScaleXFieldNumber = 10;
    private double canvasScaleX_;
    /// <summary>Field number for the "canvas_scale_y" field.</summary>
    public const int CanvasScaleYFieldNumber = 11;
    private double canvasScaleY_;
    /// <summary>Field number for the "button" field.</summary>
    public const int ButtonFieldNumber = 12;
    private string button_ = "";
    /// <summary>Field number for the "modifiers" field.</summary>
    public const int ModifiersFieldNumber = 13;
    /// <summary>
    /// 106 is (13 &lt;&lt; 3) | 2: field 13 with the length-delimited wire type, applied to each
    /// modifier string separately.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_modifiers_codec
        = pb::FieldCodec.ForString(106);
    /// <summary>
    /// Readonly with no setter, so callers edit the list in place; MergeFrom and parsing append to
    /// it rather than replace it.
    /// </summary>
    private readonly pbc::RepeatedField<string> modifiers_ = new pbc::RepeatedField<string>();
    /// <summary>Field number for the "key" field.</summary>
    public const int KeyFieldNumber = 14;
    private string key_ = "";
    /// <summary>Field number for the "text" field.</summary>
    public const int TextFieldNumber = 15;
    private string text_ = "";
    /// <summary>Field number for the "wheel_dx" field.</summary>
    public const int WheelDxFieldNumber = 16;
    private int wheelDx_;
    /// <summary>Field number for the "wheel_dy" field.</summary>
    public const int WheelDyFieldNumber = 17;
    private int wheelDy_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<ZaltariaInput> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Looked up by position in the file-level descriptor's message list, so the index depends on
      // the order of messages in that descriptor.
      get { return global::Elvitia.Zaltaria.V1.ZaltariaDesktopReflection.Descriptor.MessageTypes[23]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ZaltariaInput() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ZaltariaInput(ZaltariaInput other) : this() {
      // Copying the bits keeps HasPhysX and HasPhysY identical between the copy and the source.
      _hasBits0 = other._hasBits0;
      sessionId_ = other.sessionId_;
      seq_ = other.seq_;
      layoutGeneration_ = other.layoutGeneration_;
      screenId_ = other.screenId_;
      type_ = other.type_;
      imageX_ = other.imageX_;
      imageY_ = other.imageY_;
      physX_ = other.physX_;
      physY_ = other.physY_;
      canvasScaleX_ = other.canvasScaleX_;
      canvasScaleY_ = other.canvasScaleY_;
      button_ = other.button_;
      // The list is cloned so that adding to the copy's Modifiers does not change the source;
      // strings are immutable, so sharing them is harmless.
      modifiers_ = other.modifiers_.Clone();
      key_ = other.key_;
      text_ = other.text_;
      wheelDx_ = other.wheelDx_;
      wheelDy_ = other.wheelDy_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ZaltariaInput Clone() {
      return new ZaltariaInput(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string SessionId {
      get { return sessionId_; }
      set {
        // CheckNotNull throws on null, so every string field is never null, which lets Equals,
        // GetHashCode and the writers call Length without a guard.
        sessionId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ulong Seq {
      get { return seq_; }
      set {
        seq_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ulong LayoutGeneration {
      get { return layoutGeneration_; }
      set {
        layoutGeneration_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ScreenId {
      get { return screenId_; }
      set {
        screenId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Elvitia.Zaltaria.V1.ZaltariaInput.Types.Type Type {
      get { return type_; }
      set {
        type_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double ImageX {
      get { return imageX_; }
      set {
        imageX_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double ImageY {
      get { return imageY_; }
      set {
        imageY_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int PhysX {
      // Reading an unset PhysX yields 0, the same as a set zero; only HasPhysX tells the two
      // apart.
      get { if ((_hasBits0 & 1) != 0) { return physX_; } else { return PhysXDefaultValue; } }
      set {
        // Any assignment, including 0, sets the bit, so a zero assigned here is still serialized.
        _hasBits0 |= 1;
        physX_ = value;
      }
    }
    /// <summary>Gets whether the "phys_x" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasPhysX {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "phys_x" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearPhysX() {
      // Only the bit is cleared; physX_ keeps its old value, but the getter hides it and the
      // writer skips it.
      _hasBits0 &= ~1;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int PhysY {
      get { if ((_hasBits0 & 2) != 0) { return physY_; } else { return PhysYDefaultValue; } }
      set {
        _hasBits0 |= 2;
        physY_ = value;
      }
    }
    /// <summary>Gets whether the "phys_y" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasPhysY {
      get { return (_hasBits0 & 2) != 0; }
    }
    /// <summary>Clears the value of the "phys_y" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearPhysY() {
      _hasBits0 &= ~2;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double CanvasScaleX {
      get { return canvasScaleX_; }
      set {
        canvasScaleX_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double CanvasScaleY {
      get { return canvasScaleY_; }
      set {
        canvasScaleY_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Button {
      get { return button_; }
      set {
        button_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<string> Modifiers {
      get { return modifiers_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Key {
      get { return key_; }
      set {
        key_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Text {
      get { return text_; }
      set {
        text_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int WheelDx {
      get { return wheelDx_; }
      set {
        wheelDx_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int WheelDy {
      get { return wheelDy_; }
      set {
        wheelDy_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as cast yields null for any other type, which the typed overload turns into false.
      return Equals(other as ZaltariaInput);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ZaltariaInput other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (SessionId != other.SessionId) return false;
      if (Seq != other.Seq) return false;
      if (LayoutGeneration != other.LayoutGeneration) return false;
      if (ScreenId != other.ScreenId) return false;
      if (Type != other.Type) return false;
      // The bitwise comparer compares the raw 64-bit patterns, so two identical NaNs are equal
      // while 0.0 and -0.0 are not.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(ImageX, other.ImageX)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(ImageY, other.ImageY)) return false;
      // Compares getter values, not presence, so an unset PhysX and one explicitly set to 0 are
      // equal here.
      if (PhysX != other.PhysX) return false;
      if (PhysY != other.PhysY) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(CanvasScaleX, other.CanvasScaleX)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(CanvasScaleY, other.CanvasScaleY)) return false;
      if (Button != other.Button) return false;
      // RepeatedField equality is element by element in order, so ["Shift","Ctrl"] differs from
      // ["Ctrl","Shift"].
      if(!modifiers_.Equals(other.modifiers_)) return false;
      if (Key != other.Key) return false;
      if (Text != other.Text) return false;
      if (WheelDx != other.WheelDx) return false;
      if (WheelDy != other.WheelDy) return false;
      // The static object.Equals treats two null sets as equal and a null set as unequal to a
      // non-null one.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in only non-default fields, so a field left at its default
      // contributes nothing, matching how Equals sees defaults.
      int hash = 1;
      if (SessionId.Length != 0) hash ^= SessionId.GetHashCode();
      if (Seq != 0UL) hash ^= Seq.GetHashCode();
      if (LayoutGeneration != 0UL) hash ^= LayoutGeneration.GetHashCode();
      if (ScreenId.Length != 0) hash ^= ScreenId.GetHashCode();
      if (Type != global::Elvitia.Zaltaria.V1.ZaltariaInput.Types.Type.Move) hash ^= Type.GetHashCode();
      // -0.0 != 0D is false, so -0.0 is skipped here; Equals still tells it apart from 0.0, which
      // only means two unequal messages can share a hash.
      if (ImageX != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(ImageX);
      if (ImageY != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(ImageY);
      // Keyed on presence, yet stays consistent with Equals: 0.GetHashCode() is 0, so XORing a set
      // zero leaves the hash unchanged.
      if (HasPhysX) hash ^= PhysX.GetHashCode();
      if (HasPhysY) hash ^= PhysY.GetHashCode();
      if (CanvasScaleX != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(CanvasScaleX);
      if (CanvasScaleY != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(CanvasScaleY);
      if (Button.Length != 0) hash ^= Button.GetHashCode();
      hash ^= modifiers_.GetHashCode();
      if (Key.Length != 0) hash ^= Key.GetHashCode();
      if (Text.Length != 0) hash ^= Text.GetHashCode();
      if (WheelDx != 0) hash ^= WheelDx.GetHashCode();
      if (WheelDy != 0) hash ^= WheelDy.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // The JSON diagnostic text is also what the DebuggerDisplay attribute shows.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage dispatches to InternalWriteTo below, so all wire layout lives there.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (SessionId.Length != 0) {
        // 10 is (1 << 3) | 2: field 1, length-delimited, followed by the length and UTF-8 bytes.
        output.WriteRawTag(10);
        output.WriteString(SessionId);
      }
      if (Seq != 0UL) {
        // 16 is (2 << 3) | 0: field 2 as a varint.
        output.WriteRawTag(16);
        output.WriteUInt64(Seq);
      }
      if (LayoutGeneration != 0UL) {
        output.WriteRawTag(24);
        output.WriteUInt64(LayoutGeneration);
      }
      if (ScreenId.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(ScreenId);
      }
      if (Type != global::Elvitia.Zaltaria.V1.ZaltariaInput.Types.Type.Move) {
        // 40 is (5 << 3) | 0; the enum goes out as its integer varint, e.g. SetBounds as 8.
        output.WriteRawTag(40);
        output.WriteEnum((int) Type);
      }
      // -0.0 compares equal to 0D, so it is not written and parses back as +0.0.
      if (ImageX != 0D) {
        // 49 is (6 << 3) | 1: field 6 with the fixed 64-bit wire type, the eight bytes of the
        // double.
        output.WriteRawTag(49);
        output.WriteDouble(ImageX);
      }
      if (ImageY != 0D) {
        output.WriteRawTag(57);
        output.WriteDouble(ImageY);
      }
      if (HasPhysX) {
        // 64 is (8 << 3) | 0. The value is written whenever the bit is set, even if zero, and a
        // negative int32 takes ten varint bytes.
        output.WriteRawTag(64);
        output.WriteInt32(PhysX);
      }
      if (HasPhysY) {
        output.WriteRawTag(72);
        output.WriteInt32(PhysY);
      }
      if (CanvasScaleX != 0D) {
        output.WriteRawTag(81);
        output.WriteDouble(CanvasScaleX);
      }
      if (CanvasScaleY != 0D) {
        output.WriteRawTag(89);
        output.WriteDouble(CanvasScaleY);
      }
      if (Button.Length != 0) {
        output.WriteRawTag(98);
        output.WriteString(Button);
      }
      // Writes tag 106 and a length-prefixed string for each element, in list order; an empty list
      // writes nothing.
      modifiers_.WriteTo(ref output, _repeated_modifiers_codec);
      if (Key.Length != 0) {
        output.WriteRawTag(114);
        output.WriteString(Key);
      }
      if (Text.Length != 0) {
        output.WriteRawTag(122);
        output.WriteString(Text);
      }
      if (WheelDx != 0) {
        // Field 16 gives tag 16 << 3 = 128, which needs two varint bytes, 0x80 then 0x01, hence
        // the two-byte raw tag.
        output.WriteRawTag(128, 1);
        output.WriteInt32(WheelDx);
      }
      if (WheelDy != 0) {
        output.WriteRawTag(136, 1);
        output.WriteInt32(WheelDy);
      }
      if (_unknownFields != null) {
        // Unknown fields always go after every known field, whatever order they arrived in.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Each branch mirrors one branch of InternalWriteTo, so the total must match the bytes that
      // method emits.
      int size = 0;
      if (SessionId.Length != 0) {
        // One byte for the tag plus the length prefix and UTF-8 bytes: "ab" counts 1 + (1 + 2) =
        // 4.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SessionId);
      }
      if (Seq != 0UL) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(Seq);
      }
      if (LayoutGeneration != 0UL) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(LayoutGeneration);
      }
      if (ScreenId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ScreenId);
      }
      if (Type != global::Elvitia.Zaltaria.V1.ZaltariaInput.Types.Type.Move) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Type);
      }
      if (ImageX != 0D) {
        // One tag byte plus a fixed eight bytes for the double, whatever its value.
        size += 1 + 8;
      }
      if (ImageY != 0D) {
        size += 1 + 8;
      }
      if (HasPhysX) {
        // A set zero counts 1 + 1 = 2 bytes, and a negative value counts 1 + 10 = 11.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(PhysX);
      }
      if (HasPhysY) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(PhysY);
      }
      if (CanvasScaleX != 0D) {
        size += 1 + 8;
      }
      if (CanvasScaleY != 0D) {
        size += 1 + 8;
      }
      if (Button.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Button);
      }
      // Counts one tag byte plus length prefix and content for every modifier, matching the
      // per-element writes.
      size += modifiers_.CalculateSize(_repeated_modifiers_codec);
      if (Key.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Key);
      }
      if (Text.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Text);
      }
      if (WheelDx != 0) {
        // 2 because tag 128 takes two varint bytes; WheelDx = -1 costs 2 + 10 = 12 bytes.
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(WheelDx);
      }
      if (WheelDy != 0) {
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(WheelDy);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ZaltariaInput other) {
      // Merging null leaves this message unchanged rather than throwing.
      if (other == null) {
        return;
      }
      // Only non-default values are copied, so merging cannot reset a field to its default: Seq 5
      // merged with Seq 0 stays 5.
      if (other.SessionId.Length != 0) {
        SessionId = other.SessionId;
      }
      if (other.Seq != 0UL) {
        Seq = other.Seq;
      }
      if (other.LayoutGeneration != 0UL) {
        LayoutGeneration = other.LayoutGeneration;
      }
      if (other.ScreenId.Length != 0) {
        ScreenId = other.ScreenId;
      }
      if (other.Type != global::Elvitia.Zaltaria.V1.ZaltariaInput.Types.Type.Move) {
        Type = other.Type;
      }
      if (other.ImageX != 0D) {
        ImageX = other.ImageX;
      }
      if (other.ImageY != 0D) {
        ImageY = other.ImageY;
      }
      // Uses the presence bit instead of a zero test, so an explicitly set PhysX of 0 does
      // overwrite this message's value.
      if (other.HasPhysX) {
        PhysX = other.PhysX;
      }
      if (other.HasPhysY) {
        PhysY = other.PhysY;
      }
      if (other.CanvasScaleX != 0D) {
        CanvasScaleX = other.CanvasScaleX;
      }
      if (other.CanvasScaleY != 0D) {
        CanvasScaleY = other.CanvasScaleY;
      }
      if (other.Button.Length != 0) {
        Button = other.Button;
      }
      // Appends rather than replaces: ["Shift"] merged with ["Ctrl"] gives ["Shift","Ctrl"].
      modifiers_.Add(other.modifiers_);
      if (other.Key.Length != 0) {
        Key = other.Key;
      }
      if (other.Text.Length != 0) {
        Text = other.Text;
      }
      if (other.WheelDx != 0) {
        WheelDx = other.WheelDx;
      }
      if (other.WheelDy != 0) {
        WheelDy = other.WheelDy;
      }
      // Combines both sets of unknown fields; the result stays null only when both are null.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage dispatches to InternalMergeFrom; parsing adds onto the current state rather
      // than clearing it first.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or the current length limit, which ends the
      // loop.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 marks the end of a group; returning here hands control back to whatever was
      // reading the enclosing group.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Any tag without a case, including a known field sent with another wire type (field 2
            // as tag 18, say), is preserved rather than dropped.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // A field that appears more than once keeps the last value read.
            SessionId = input.ReadString();
            break;
          }
          case 16: {
            Seq = input.ReadUInt64();
            break;
          }
          case 24: {
            LayoutGeneration = input.ReadUInt64();
            break;
          }
          case 34: {
            ScreenId = input.ReadString();
            break;
          }
          case 40: {
            // ReadEnum yields an int, and the C# cast does not check it, so a number such as 42 is
            // stored as an undefined Type value.
            Type = (global::Elvitia.Zaltaria.V1.ZaltariaInput.Types.Type) input.ReadEnum();
            break;
          }
          case 49: {
            ImageX = input.ReadDouble();
            break;
          }
          case 57: {
            ImageY = input.ReadDouble();
            break;
          }
          case 64: {
            // Going through the setter marks bit 1, so a zero on the wire still makes HasPhysX
            // true.
            PhysX = input.ReadInt32();
            break;
          }
          case 72: {
            PhysY = input.ReadInt32();
            break;
          }
          case 81: {
            CanvasScaleX = input.ReadDouble();
            break;
          }
          case 89: {
            CanvasScaleY = input.ReadDouble();
            break;
          }
          case 98: {
            Button = input.ReadString();
            break;
          }
          case 106: {
            // Appends one string per occurrence of tag 106, so repeated entries accumulate onto
            // any modifiers already present.
            modifiers_.AddEntriesFrom(ref input, _repeated_modifiers_codec);
            break;
          }
          case 114: {
            Key = input.ReadString();
            break;
          }
          case 122: {
            Text = input.ReadString();
            break;
          }
          case 128: {
            // ReadTag has already decoded the two bytes 0x80 0x01 into the single value 128.
            WheelDx = input.ReadInt32();
            break;
          }
          case 136: {
            WheelDy = input.ReadInt32();
            break;
          }
        }
      }
    }

    #region Nested types
    /// <summary>Container for nested types declared in the ZaltariaInput message type.</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static class Types {
      /// <summary>
      /// Each member's number is the integer sent on the wire; Move, at 0, is the default that the
      /// writers and MergeFrom skip.
      /// </summary>
      public enum Type {
        [pbr::OriginalName("MOVE")] Move = 0,
        [pbr::OriginalName("DOWN")] Down = 1,
        [pbr::OriginalName("UP")] Up = 2,
        [pbr::OriginalName("WHEEL")] Wheel = 3,
        [pbr::OriginalName("KEY")] Key = 4,
        [pbr::OriginalName("TEXT")] Text = 5,
        [pbr::OriginalName("SET_DISPLAY")] SetDisplay = 6,
        [pbr::OriginalName("FOCUS_WINDOW")] FocusWindow = 7,
        [pbr::OriginalName("SET_BOUNDS")] SetBounds = 8,
      }
    }
    #endregion

  }

  #endregion

}

#endregion Designer generated code
