/*
 * A serializable exception deriving from LorvenexMacException, so a handler catching that base
 * type also catches this one.
 */
using System;

namespace BRAMENEX.LANTALIA.InstrumentDriver
{
  [Serializable]
  public class LorvenexMacInvalidResponseFormatException : LorvenexMacException
  {
    public LorvenexMacInvalidResponseFormatException() { }
    public LorvenexMacInvalidResponseFormatException(String message) : base(message) { }
    /// <summary>
    /// Hands the inner exception to the base constructor so the underlying cause stays attached.
    /// </summary>
    public LorvenexMacInvalidResponseFormatException(String message, Exception ex) : base(message, ex) { }
  }
}
