/*
 * Declares a COM interop view of the ADSI IADsLargeInteger interface, which splits a 64-bit value
 * into 32-bit HighPart and LowPart integers accessed by dispatch ID. The full value is HighPart
 * shifted left 32 bits plus LowPart read as unsigned.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ActiveDs
{
  [ComImport]
  [Guid("9068270B-0939-11D1-8BE1-00C04FD8D503")]
  [TypeIdentifier]
  public interface IADsLargeInteger
  {
    [DispId(2)]
    int HighPart
    {
      [MethodImpl(MethodImplOptions.InternalCall)]
      [DispId(2)]
      get;
      [MethodImpl(MethodImplOptions.InternalCall)]
      [DispId(2)]
      [param: In] set;
    }

    [DispId(3)]
    int LowPart
    {
      [MethodImpl(MethodImplOptions.InternalCall)]
      [DispId(3)]
      get;
      [MethodImpl(MethodImplOptions.InternalCall)]
      [DispId(3)]
      [param: In] set;
    }
  }
}
