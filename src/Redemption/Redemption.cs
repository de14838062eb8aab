/*
 * Declares COM interop definitions so managed code can work with Redemption mail items and
 * recipients and read its account and user-property type codes. With ComImport, Guid and
 * TypeIdentifier, the runtime matches each type to the COM library by GUID and identifier instead
 * of by assembly, and calls are forwarded to the underlying COM object. Member order, DispIds and
 * marshaling attributes describe the COM contract, so each must agree with the library's type
 * information.
 */
using System.Runtime.InteropServices;
namespace Redemption {
  /// <summary>
  /// Extends _ISafeItem and _IBaseItem, so an ISafeMailItem reference also exposes those members.
  /// </summary>
  [global::System.Runtime.InteropServices.ComImportAttribute()]
  [global::System.Runtime.InteropServices.GuidAttribute("0A95BE2D-1543-46BE-AD6D-18653034BF87")]
  [TypeIdentifierAttribute()]
  public interface ISafeMailItem : _ISafeItem, _IBaseItem {
    /// <summary>
    /// Marshaled as IDispatch in both directions, so the getter returns a late-bound COM object and
    /// the setter expects one.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(12245934)]
    object Item {
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
      get;
      [param: System.Runtime.InteropServices.InAttribute()]
      [param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
      set;
    }
    /// <summary>
    /// IndexerName makes this indexer appear as Fields outside C#. It is keyed by an integer
    /// property tag, and values travel as VARIANTs, so the getter returns a boxed value whose type
    /// depends on the property.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(12245937)]
    [System.Runtime.CompilerServices.IndexerNameAttribute("Fields")]
    object this[[System.Runtime.InteropServices.InAttribute()] int PropTag] {
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Struct)]
      get;
      [param: System.Runtime.InteropServices.InAttribute()]
      [param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Struct)]
      set;
    }
    /// <summary>
    /// GUID goes over as a BSTR and ID as a VARIANT, so any boxed value can be passed for ID. The
    /// result comes back as an int.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(12245933)]
    int GetIDsFromNames([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)] string GUID, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Struct)] object ID);
    [System.Runtime.InteropServices.DispIdAttribute(12245935)]
    string RTFBody {
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
      get;
      [param: System.Runtime.InteropServices.InAttribute()]
      [param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
      set;
    }
    /// <summary>
    /// Read-only: callers change recipients through the returned SafeRecipients object, not by
    /// assigning this property.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(63508)]
    SafeRecipients Recipients {
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
      get;
    }
    [System.Runtime.InteropServices.DispIdAttribute(63509)]
    Attachments Attachments {
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
      get;
    }
    /// <summary>
    /// Body has a setter, but ReceivedByName, HTMLBody and SenderEmailAddress below declare only
    /// getters here, so code that assigns them will not compile.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(37120)]
    string Body {
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
      get;
      [param: System.Runtime.InteropServices.InAttribute()]
      [param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
      set;
    }
    [System.Runtime.InteropServices.DispIdAttribute(64)]
    string ReceivedByName {
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
      get;
    }
    [System.Runtime.InteropServices.DispIdAttribute(62468)]
    string HTMLBody {
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
      get;
    }
    [System.Runtime.InteropServices.DispIdAttribute(3103)]
    string SenderEmailAddress {
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
      get;
    }
  }
}
namespace Redemption {
  /// <summary>
  /// Recipient contract with its own GUID; unlike ISafeMailItem it inherits no other interface.
  /// </summary>
  [global::System.Runtime.InteropServices.ComImportAttribute()]
  [global::System.Runtime.InteropServices.GuidAttribute("5C61669E-F0CE-4126-B365-316588E6228F")]
  [TypeIdentifierAttribute()]
  public interface ISafeRecipient {
    [System.Runtime.InteropServices.DispIdAttribute(121)]
    AddressEntry AddressEntry {
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
      get;
      [param: System.Runtime.InteropServices.InAttribute()]
      [param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
      set;
    }
    [System.Runtime.InteropServices.DispIdAttribute(12289)]
    string Name {
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
      get;
    }
    /// <summary>
    /// ShowDialog defaults to false, so Resolve() with no argument asks for no dialog. The bool
    /// result is what the COM call reports.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(113)]
    bool Resolve([System.Runtime.InteropServices.InAttribute()] bool ShowDialog = false);
  }
}
namespace Redemption {
  /// <summary>
  /// No values are given, so they count up from zero: atPOP3 is 0 and atEAS is 8. Reordering the
  /// members would change the numbers exchanged with COM.
  /// </summary>
  [TypeIdentifierAttribute("2d5e2d34-bed5-4b9f-9793-a31e26e6806e", "Redemption.rdoAccountType")]
  [System.Runtime.InteropServices.GuidAttribute("F8117341-8067-49BF-A2A9-E2DC371477E1")]
  public enum rdoAccountType {
    atPOP3,
    atIMAP,
    atHTTP,
    atExchange,
    atMAPI,
    atLDAP,
    atOther,
    atPST,
    atEAS,
  }
}
namespace Redemption {
  /// <summary>
  /// Values are explicit and have gaps (2, 4, 8 to 10 and others are missing), so casting an
  /// arbitrary int yields a value with no member name.
  /// </summary>
  [TypeIdentifierAttribute("2d5e2d34-bed5-4b9f-9793-a31e26e6806e", "Redemption.rdoUserPropertyType")]
  public enum rdoUserPropertyType {
    olOutlookInternal = 0,
    olText = 1,
    olNumber = 3,
    olDateTime = 5,
    olYesNo = 6,
    olDuration = 7,
    olKeywords = 11,
    olPercent = 12,
    olCurrency = 14,
    olFormula = 18,
    olCombination = 19,
    olInteger = 20,
  }
}
