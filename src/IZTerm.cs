/*
 * Declares the IDispatch event interface whose two members, at dispatch ids 1 and 2, ZCOM and
 * ZTerm name as their COM source events.
 */
namespace ASPCOMUtils
{
    using System;
    using System.Runtime.InteropServices;

    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("91FBC65E-EA77-40D5-9E99-306FD1E9AA24")]
    public interface IZTerm
    {
        [DispId(1)]
        void ПринятьСообщение(object message, object server_code);
        [DispId(2)]
        void ОбработатьСостояние(object message, object server_code);
    }
}
