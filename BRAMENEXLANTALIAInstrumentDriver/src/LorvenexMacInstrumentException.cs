using System;

namespace BRAMENEX.LANTALIA.InstrumentDriver
{
  /// <summary>
  /// Callers can catch LorvenexMacException to handle this and LorvenexMacInvalidResponseFormatException
  /// together.
  /// </summary>
  [Serializable]
  public class LorvenexMacInstrumentException : LorvenexMacException
  {
    public LorvenexMacInstrumentException() { }
    public LorvenexMacInstrumentException(String message) : base(message) { }
    public LorvenexMacInstrumentException(String message, Exception ex) : base(message,ex) { }
  }
}
