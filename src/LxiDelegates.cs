namespace Keysight.Ccl.Api.Lxi
{
    /// <summary>
    /// Called when the LAN status may have changed.
    /// </summary>
    public delegate void LanStatusDetect();

    /// <summary>
    /// A server operation (LCI, factory defaults, LAN configuration update); returns an
    /// LxiDataResult value.
    /// </summary>
    public delegate int LxiDataServerOperation();

    /// <summary>
    /// Handed to the native module, which calls it with the id of the operation to perform.
    /// </summary>
    internal delegate int LxiDataServerOperationHandler(int operationId);
}
