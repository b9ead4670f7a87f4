/*
 * Checks that the connected device reports the three-byte ID in the settings' ChipId and reads a
 * 17-byte unique ID back into the settings. Run resets the command interface and then reads the
 * ID. On a mismatch it drives a recovery sequence on pins EX9–EX16 (an 8-bit data bus), EX18 and
 * EX1, then writes and verifies eight volatile configuration registers. DoIdCheck then reads the
 * ID again and throws ViperException if it still differs. The shared settings object supplies
 * ChipId and the register values and receives UniqueId.
 */
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using ViperExceptions;

namespace AlgoDallariaIs25.AlgoIs25xXxxx;

[Serializable]
public class AlgoIs25xXxxxIdCheck : IRun, IOperation
{
  /// <summary>
  /// One static logger shared by every instance; only DoIdCheck writes to it.
  /// </summary>
  protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
  /// <summary>
  /// Every device command and pin access goes through this interface; it is set only in the
  /// constructor.
  /// </summary>
  private IAlgoFpgaV04 _api;
  /// <summary>
  /// Starts enabled and is exposed through Enabled; no method in this class reads it.
  /// </summary>
  private bool _enabled = true;
  /// <summary>
  /// Read for ChipId and ConfigRegisterInitValue and written for UniqueId, so the caller sees the
  /// unique ID through the same object it passed in.
  /// </summary>
  private AlgoIs25AlgorithmSettings _parms;

  /// <summary>
  ///   This operation is Mandatory
  /// </summary>
  public bool Optional => false;

  public string Name => "Device ID Check and Unique ID Read";

  public bool ModifiesDevice => false;

  public bool RunSerial => true;

  public bool Enabled
  {
    get => _enabled;
    set => _enabled = value;
  }

  /// <summary>
  /// Stores both references without checking them, so a null argument only fails once Run uses it.
  /// </summary>
  public AlgoIs25xXxxxIdCheck(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms)
  {
    _api = api;
    _parms = parms;
  }

  /// <summary>
  /// The order matters: the interface reset comes before the first ID read, and any recovery in
  /// InterfaceSetUp finishes before DoIdCheck enforces the ID.
  /// </summary>
  public void Run()
  {
    _api.ResetCommandInterface();
    InterfaceSetUp();
    DoIdCheck();
    // The status result of this final command is discarded, so this step cannot raise an error
    // from a failed status.
    _api.SendCommand(out _, 0xB7, 0, 0);
  }

  /// <summary>
  /// Reads exactly three ID bytes and throws if the read fails or returns any other length, which
  /// lets InterfaceSetUp index bytes 0 to 2 without a bounds check.
  /// </summary>
  private void ReadDeviceId(out byte[] idBufBytes)
  {
    var cParms = new SQspiCommandParameters
    (
      "Read ID", 0x9F, 1, 0, 1, 0, 0, 0
    );
    var stat = _api.ReadDataFifo(cParms, 0, 1, 3, out idBufBytes);
    if (stat.Fail) throw new ViperException(ErrorCodes.ProgramDeviceError, "Device ID Error !!! ");
    if (idBufBytes.Length != 3)
      throw new ViperException(ErrorCodes.ProgramDeviceError, $"Device ID Error - unexpected ID length from device - {idBufBytes.Length} !!! ");
  }

  /// <summary>
  /// A single 20-byte read gives three device ID bytes followed by 17 unique ID bytes.
  /// </summary>
  private void DoIdCheck()
  {
    // Only DoIdCheck enforces this length; InterfaceSetUp just compares sequences.
    if (_parms.ChipId.Length != 3)
      throw new ViperException(ErrorCodes.ParameterOutOfRange, "ID-Length needs to be 3 !!! ");
    var deviceId = new byte[3];
    // UniqueId is replaced before the read, so if the read fails it stays a fresh 17-byte zeroed
    // array.
    _parms.UniqueId = new byte[17];

    var cParms = new SQspiCommandParameters
    (
      "Device ID", 0x9F, 1, 0, 1, 0, 0, 0
    );
    // 20 = 3 ID bytes + 17 unique ID bytes; if fewer bytes come back, the Array.Copy on the next
    // lines throws instead of a ViperException.
    var stat = _api.ReadDataFifo(cParms, 0, 1, 20, out var idBuf);
    if (stat.Fail) throw new ViperException(ErrorCodes.ProgramDeviceError, "Device ID Error !!! ");
    Array.Copy(idBuf, 0, deviceId, 0, 3);
    Array.Copy(idBuf, 3, _parms.UniqueId, 0, 17);

    // This comparison comes after the copy, so UniqueId is already filled in even when the ID
    // check throws.
    if (!deviceId.SequenceEqual(_parms.ChipId))
      throw new ViperException(ErrorCodes.ProgramDeviceError,
        $"Device ID Error -  {_api.CreateStringFromBuffer("Expected: ", _parms.ChipId)} -  {_api.CreateStringFromBuffer("From Chip: ", deviceId)} !!! ");

    Logger.Info($"Device ID: {idBuf[0]:X2} {idBuf[1]:X2} {idBuf[2]:X2}");
    Logger.Info("Unique ID: " + string.Join(" ", idBuf.Skip(3).Take(17).Select(b => b.ToString("X2"))));
    // Resets the command interface again before Run sends its final command.
    _api.ResetCommandInterface();
  }

  /// <summary>
  /// Recovery runs only when the first ID read does not match. A ChipId with the wrong length, e.g.
  /// two bytes, makes SequenceEqual return false, so recovery still runs and DoIdCheck then rejects
  /// the length.
  /// </summary>
  private void InterfaceSetUp()
  {
    ReadDeviceId(out var idBuf);
    var deviceId = new byte[3];
    for (var i = 0; i < 3; i++)
    {
      deviceId[i] = idBuf[i];
    }

    if (!deviceId.SequenceEqual(_parms.ChipId))
    {
      // The three pin sequences run first, and the command-based register writes follow them.
      exitXIP();
      OctalDDRtoSPI();
      SoftwareResetOctal();
      ResetVolatileConfigRegister();
    }
  }

  /// <summary>
  /// Drives the bus and both control pins low, then sends two bytes on the data bus. Each byte is
  /// clocked by an EX18 pulse while EX1 is low. The first frame ends with EX1 high and goes low
  /// again. The second ends with EX1 and EX18 left high, followed by a 100 ms wait.
  /// </summary>
  private void SoftwareResetOctal()
  {
    _api.SetPin("EX9", false);
    _api.SetPin("EX10", false);
    _api.SetPin("EX11", false);
    _api.SetPin("EX12", false);
    _api.SetPin("EX13", false);
    _api.SetPin("EX14", false);
    _api.SetPin("EX15", false);
    _api.SetPin("EX16", false);
    _api.SetPin("EX18", false);
    _api.SetPin("EX1", false);

    // SetDataBus(0x66) sets EX10, EX11, EX14 and EX15 high and the other data pins low.
    SetDataBus(0x66);
    _api.SetPin("EX18", true);
    _api.SetPin("EX18", false);
    _api.SetPin("EX1", true);
    _api.SetPin("EX18", false);
    _api.SetPin("EX1", false);

    SetDataBus(0x99);
    _api.SetPin("EX18", true);
    _api.SetPin("EX18", false);
    _api.SetPin("EX1", true);
    _api.SetPin("EX18", true);
    Thread.Sleep(100);
    // The pin values read here are discarded.
    _api.ReadPin("EX9");
    _api.ReadPin("EX10");
    _api.ReadPin("EX11");
    _api.ReadPin("EX12");
    _api.ReadPin("EX13");
    _api.ReadPin("EX14");
    _api.ReadPin("EX15");
    _api.ReadPin("EX16");
  }

  /// <summary>
  /// Writes ConfigRegisterInitValue[0..7] to addresses 0x0B, 0x0A, 0x07, 0x06, 0x05, 0x03, 0x01,
  /// 0x00 in that order, then reads each address back and compares it. The array needs at least
  /// eight entries, otherwise indexing throws. The first failure throws, and registers already
  /// written keep their new values.
  /// </summary>
  private void ResetVolatileConfigRegister()
  {
    _api.SendCommand(out _, 0xB7, 0, 0);
    //Write
    var cParms3 = new SQspiCommandParameters
    (
      "Write Volatile Configuration Register", 0x81, 1, 1, 1, 4, 0, 0, 5, 6, 0xFFFFFFFE, 0, uint.MaxValue
    );
    // The same write parameters are reused for every address; only the address and the single data
    // byte change.
    var stat = _api.WriteCmdFifoData(cParms3, 0x0B, new[] { _parms.ConfigRegisterInitValue[0] }, true, true);
    if (stat.Fail)
    {
      throw new ViperException(ErrorCodes.WriteDeviceError,
        $" Failed to write Volatile Configuration Register (0x0B) - Status: {stat.ResponseValue:X}");
    }

    stat = _api.WriteCmdFifoData(cParms3, 0x0A, new[] { _parms.ConfigRegisterInitValue[1] }, true, true);
    if (stat.Fail)
    {
      throw new ViperException(ErrorCodes.WriteDeviceError,
        $" Failed to write Volatile Configuration Register (0x0A)- Status: {stat.ResponseValue:X}");
    }

    stat = _api.WriteCmdFifoData(cParms3, 0x07, new[] { _parms.ConfigRegisterInitValue[2] }, true, true);
    if (stat.Fail)
    {
      throw new ViperException(ErrorCodes.WriteDeviceError,
        $" Failed to write Volatile Configuration Register (0x07)- Status: {stat.ResponseValue:X}");
    }

    stat = _api.WriteCmdFifoData(cParms3, 0x06, new[] { _parms.ConfigRegisterInitValue[3] }, true, true);
    if (stat.Fail)
    {
      throw new ViperException(ErrorCodes.WriteDeviceError,
        $" Failed to write Volatile Configuration Register (0x06)- Status: {stat.ResponseValue:X}");
    }

    stat = _api.WriteCmdFifoData(cParms3, 0x05, new[] { _parms.ConfigRegisterInitValue[4] }, true, true);
    if (stat.Fail)
    {
      throw new ViperException(ErrorCodes.WriteDeviceError,
        $" Failed to write Volatile Configuration Register (0x05)- Status: {stat.ResponseValue:X}");
    }

    stat = _api.WriteCmdFifoData(cParms3, 0x03, new[] { _parms.ConfigRegisterInitValue[5] }, true, true);
    if (stat.Fail)
    {
      throw new ViperException(ErrorCodes.WriteDeviceError,
        $" Failed to write Volatile Configuration Register (0x03)- Status: {stat.ResponseValue:X}");
    }

    stat = _api.WriteCmdFifoData(cParms3, 0x01, new[] { _parms.ConfigRegisterInitValue[6] }, true, true);
    if (stat.Fail)
    {
      throw new ViperException(ErrorCodes.WriteDeviceError,
        $" Failed to write Volatile Configuration Register (0x01)- Status: {stat.ResponseValue:X}");
    }

    stat = _api.WriteCmdFifoData(cParms3, 0x00, new[] { _parms.ConfigRegisterInitValue[7] }, true, true);
    if (stat.Fail)
    {
      throw new ViperException(ErrorCodes.WriteDeviceError,
        $" Failed to write Volatile Configuration Register (0x00)- Status: {stat.ResponseValue:X}");
    }

    //Verify
    var cParms2 = new SQspiCommandParameters
    (
      "Read Volatile Configuration Register", 0x85, 1, 1, 1, 4, 0, 0, 8
    );
    // Each read fetches one byte from one address; only respSetFeat[0] is compared.
    stat = _api.ReadDataFifo(cParms2, 0x0B, 1, 1, out var respSetFeat);
    if (stat.Fail)
    {
      throw new ViperException(ErrorCodes.ReadDeviceError,
        "Failed to Read Volatile Configuration Register (0x0B) - " + stat.ResponseString);
    }

    if (_parms.ConfigRegisterInitValue[0] != respSetFeat[0])
    {
      throw new ViperException(ErrorCodes.VerifyDeviceError,
        $" Volatile Configuration Register (0x0B) - Bit:[7-0] - Expected:0xFF - Actual:0x{respSetFeat[0]:X2}");
    }

    stat = _api.ReadDataFifo(cParms2, 0x0A, 1, 1, out respSetFeat);
    if (stat.Fail)
    {
      throw new ViperException(ErrorCodes.ReadDeviceError,
        "Failed to Read Volatile Configuration Register (0x0A) - " + stat.ResponseString);
    }

    if (_parms.ConfigRegisterInitValue[1] != respSetFeat[0])
    {
      throw new ViperException(ErrorCodes.VerifyDeviceError,
        $" Volatile Configuration Register (0x0A)- Bit:[7-0] - Expected:0x55 - Actual:0x{respSetFeat[0]:X2}");
    }

    stat = _api.ReadDataFifo(cParms2, 0x07, 1, 1, out respSetFeat);
    if (stat.Fail)
    {
      throw new ViperException(ErrorCodes.ReadDeviceError,
        "Failed to Read Volatile Configuration Register (0x07) - " + stat.ResponseString);
    }

    if (_parms.ConfigRegisterInitValue[2] != respSetFeat[0])
    {
      throw new ViperException(ErrorCodes.VerifyDeviceError,
        $" Volatile Configuration Register (0x07)- Bit:[7-0] - Expected:0xFF - Actual:0x{respSetFeat[0]:X2}");
    }

    stat = _api.ReadDataFifo(cParms2, 0x06, 1, 1, out respSetFeat);
    if (stat.Fail)
    {
      throw new ViperException(ErrorCodes.ReadDeviceError,
        "Failed to Read Volatile Configuration Register (0x06) - " + stat.ResponseString);
    }

    if (_parms.ConfigRegisterInitValue[3] != respSetFeat[0])
    {
      throw new ViperException(ErrorCodes.VerifyDeviceError,
        $" Volatile Configuration Register (0x06)- Bit:[7-0] - Expected:0xFF - Actual:0x{respSetFeat[0]:X2}");
    }

    stat = _api.ReadDataFifo(cParms2, 0x05, 1, 1, out respSetFeat);
    if (stat.Fail)
    {
      throw new ViperException(ErrorCodes.ReadDeviceError,
        "Failed to Read Volatile Configuration Register (0x05) - " + stat.ResponseString);
    }

    if (_parms.ConfigRegisterInitValue[4] != respSetFeat[0])
    {
      throw new ViperException(ErrorCodes.VerifyDeviceError,
        $" Volatile Configuration Register (0x05)- Bit:[7-0] - Expected:0xFE - Actual:0x{respSetFeat[0]:X2}");
    }

    stat = _api.ReadDataFifo(cParms2, 0x03, 1, 1, out respSetFeat);
    if (stat.Fail)
    {
      throw new ViperException(ErrorCodes.ReadDeviceError,
        "Failed to Read Volatile Configuration Register (0x03) - " + stat.ResponseString);
    }

    if (_parms.ConfigRegisterInitValue[5] != respSetFeat[0])
    {
      throw new ViperException(ErrorCodes.VerifyDeviceError,
        $" Volatile Configuration Register (0x03)- Bit:[7-0] - Expected:0xFF - Actual:0x{respSetFeat[0]:X2}");
    }

    stat = _api.ReadDataFifo(cParms2, 0x01, 1, 1, out respSetFeat);
    if (stat.Fail)
    {
      throw new ViperException(ErrorCodes.ReadDeviceError,
        "Failed to Read Volatile Configuration Register (0x01) - " + stat.ResponseString);
    }

    if (_parms.ConfigRegisterInitValue[6] != respSetFeat[0])
    {
      throw new ViperException(ErrorCodes.VerifyDeviceError,
        $" Volatile Configuration Register (0x01)- Bit:[7-0] - Expected:0x1F - Actual:0x{respSetFeat[0]:X2}");
    }

    stat = _api.ReadDataFifo(cParms2, 0x00, 1, 1, out respSetFeat);
    if (stat.Fail)
    {
      throw new ViperException(ErrorCodes.ReadDeviceError,
        "Failed to Read Volatile Configuration Register (0x00) - " + stat.ResponseString);
    }

    if (_parms.ConfigRegisterInitValue[7] != respSetFeat[0])
    {
      throw new ViperException(ErrorCodes.VerifyDeviceError,
        $" Volatile Configuration Register (0x00)- Bit:[7-0] - Expected:0xFF - Actual:0x{respSetFeat[0]:X2}");
    }
  }

  /// <summary>
  /// Sends 0x06 in its own EX1-low frame. A second frame then carries 0x81, 0x00 clocked by two
  /// EX18 pulses, and 0xFF, and ends by raising EX1. The routine waits 100 ms and samples the data
  /// pins without using the values.
  /// </summary>
  private void OctalDDRtoSPI()
  {
    _api.SetPin("EX9", false);
    _api.SetPin("EX10", false);
    _api.SetPin("EX11", false);
    _api.SetPin("EX12", false);
    _api.SetPin("EX13", false);
    _api.SetPin("EX14", false);
    _api.SetPin("EX15", false);
    _api.SetPin("EX16", false);
    _api.SetPin("EX18", false);
    _api.SetPin("EX1", false);

    SetDataBus(0x06);
    _api.SetPin("EX18", true);
    _api.SetPin("EX18", false);
    _api.SetPin("EX1", true);
    _api.SetPin("EX18", false);
    _api.SetPin("EX1", false);

    SetDataBus(0x81);
    _api.SetPin("EX18", true);
    _api.SetPin("EX18", false);

    SetDataBus(0x00);
    _api.SetPin("EX18", true);
    _api.SetPin("EX18", false);
    // The second pulse clocks the 0x00 still on the bus again, so that byte goes out twice.
    _api.SetPin("EX18", true);
    _api.SetPin("EX18", false);

    SetDataBus(0xFF);
    _api.SetPin("EX18", true);
    _api.SetPin("EX18", false);
    _api.SetPin("EX1", true);
    Thread.Sleep(100);
    _api.ReadPin("EX9");
    _api.ReadPin("EX10");
    _api.ReadPin("EX11");
    _api.ReadPin("EX12");
    _api.ReadPin("EX13");
    _api.ReadPin("EX14");
    _api.ReadPin("EX15");
    _api.ReadPin("EX16");
  }

  /// <summary>
  /// Bit i of data drives pin EX(9+i); for example 0x81 sets EX9 and EX16 high and EX10 to EX15
  /// low.
  /// </summary>
  private void SetDataBus(byte data)
  {
    _api.SetPin("EX9", (data & 0x01) == 0x01);
    _api.SetPin("EX10", (data & 0x02) == 0x02);
    _api.SetPin("EX11", (data & 0x04) == 0x04);
    _api.SetPin("EX12", (data & 0x08) == 0x08);
    _api.SetPin("EX13", (data & 0x10) == 0x10);
    _api.SetPin("EX14", (data & 0x20) == 0x20);
    _api.SetPin("EX15", (data & 0x40) == 0x40);
    _api.SetPin("EX16", (data & 0x80) == 0x80);
  }

  /// <summary>
  /// Clocks two EX18 pulses with the bus all low and a third with only EX9 high (bus value 0x01).
  /// It then raises EX1 and leaves EX18 high. Unlike the other two sequences there is no wait
  /// before the data pins are read, and the read values are discarded.
  /// </summary>
  private void exitXIP()
  {
    _api.SetPin("EX9", false);
    _api.SetPin("EX10", false);
    _api.SetPin("EX11", false);
    _api.SetPin("EX12", false);
    _api.SetPin("EX13", false);
    _api.SetPin("EX14", false);
    _api.SetPin("EX15", false);
    _api.SetPin("EX16", false);
    _api.SetPin("EX18", false);
    _api.SetPin("EX1", false);

    _api.SetPin("EX18", true);
    _api.SetPin("EX18", false);

    _api.SetPin("EX18", true);
    _api.SetPin("EX18", false);

    _api.SetPin("EX9", true);
    _api.SetPin("EX18", true);
    _api.SetPin("EX18", false);
    _api.SetPin("EX1", true);

    _api.SetPin("EX18", true);
    _api.ReadPin("EX9");
    _api.ReadPin("EX10");
    _api.ReadPin("EX11");
    _api.ReadPin("EX12");
    _api.ReadPin("EX13");
    _api.ReadPin("EX14");
    _api.ReadPin("EX15");
    _api.ReadPin("EX16");
  }

  /// <summary>
  /// Returns false and leaves the errors collection untouched.
  /// </summary>
  public bool Validate(Collection<DriverValidationError> errors)
  {
    return false;
  }

  /// <summary>
  /// Virtual, so a subclass can replace this false result.
  /// </summary>
  public virtual bool Test(Collection<DriverValidationError> errors)
  {
    return false;
  }

  /// <summary>
  ///   Get the byte[] that is in the Runtime Data Array. If no such array exists, or the array is not for use on the Get
  ///   channel, return null.
  /// </summary>
  /// <param name="dat">The dat.</param>
  /// <returns>byte[].</returns>
  public byte[] GetData(byte[] dat)
  {
    // Returns null for every input, including null.
    return null;
  }

  /// <summary>
  ///   Copies the given buffer to the Runtime Data Array. If setting an array for Put is not allowed, return null.
  /// </summary>
  /// <param name="dat">The dat.</param>
  /// <returns>byte[].</returns>
  public byte[] PutData(byte[] dat)
  {
    // Returns null for every input; nothing is copied.
    return null;
  }

  /// <summary>
  ///   Gets the Parameters using Class.Name as parameter name.
  /// </summary>
  /// <param name="msg">The Class.Name that identifies the parameter to return Value for.</param>
  /// <returns>System.String.</returns>
  public string Get(string msg)
  {
    // Returns null whatever name is passed.
    return null;
  }

  /// <summary>
  ///   Sets the Put Cmd / Inits the value for a parameter.  This can be the entire JSON string for the Algorithm that contains
  ///   all of its settings.
  /// </summary>
  /// <param name="cmd">The CMD.</param>
  /// <returns>System.String.</returns>
  public string Put(string cmd)
  {
    // Returns null and applies nothing from cmd.
    return null;
  }
}
