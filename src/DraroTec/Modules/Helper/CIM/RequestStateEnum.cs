namespace DraroTec.Modules.Helper.CIM
{
    /// <summary>
    /// The state that a long CIM request reports in the RequestState property of its out-instance.
    /// CIM enumerations are uint16, so the boxed property value unboxes straight to this type.
    /// </summary>
    public enum RequestStateEnum : ushort
    {
        Failed,
        Completed
    }
}
