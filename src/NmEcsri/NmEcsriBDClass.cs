/*
 * Exposes a COM-creatable object that forwards each call to a WCF channel typed as IKNmEcsriWCF.
 * Along the way it converts COM-style arguments (DBNull, untyped objects) into the object arrays
 * the contract expects, and turns most failures into COMException. Callers must call Set_Appserver
 * and then ProgramLogin first. Both store their inputs in fields that InicializaServer replays to
 * rebuild the channel and session. Some methods react to a communication or timeout error by
 * reconnecting and calling once more, while others only report it. Dispose closes the channel, or
 * aborts it if it has faulted.
 */
using System;
using System.Runtime.InteropServices;
using KNmEcsriBD.ServiceReference;
using System.ServiceModel;
using KactusDiscovery;

namespace KNmEcsriBD
{
    /// <summary>
    /// The fixed GUID and ProgId let COM clients create the class by name. AutoDual generates a
    /// class interface over all public methods, including the Midas.IAppServer ones.
    /// </summary>
    [Guid("9318BF2A-FC7D-4D45-A970-6F1A7371FE7B"),
    ClassInterface(ClassInterfaceType.AutoDual),
    ProgId("KNmEcsriBD.KNmEcsri")]
	[ComVisible(true)] 
	public class KNmEcsri : IAppServerBridge, Midas.IAppServer, IDisposable
    {

		/// <summary>
		/// Channel proxy built by Set_Appserver and replaced on every reconnect. It is null before
		/// that, so an early call fails with a NullReferenceException that the general catch blocks
		/// wrap in a COMException.
		/// </summary>
		private IKNmEcsriWCF com;
		/// <summary>
		/// Last payload passed to ProgramLogin; InicializaServer sends it again when it rebuilds
		/// the session.
		/// </summary>
		private object g_data_in;
		private object g_data_out;
		/// <summary>
		/// Error text from the replayed login; InicializaServer uses it as the exception message
		/// when that login returns 1.
		/// </summary>
		private string g_Txterror;
		/// <summary>
		/// Address and service kept from Set_Appserver so a reconnect builds a channel with the
		/// same arguments.
		/// </summary>
		private string g_direccion;
		private string g_servicio;

        /// <summary>
        /// Fixed text appended to the exception type name when a call is not retried after a
        /// timeout or lost connection.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente"; 

		public KNmEcsri()
        {
            
		}
	  
		/// <summary>
		/// Rebuilds the channel and logs in again with the stored payload. Only a result of 1
		/// raises an exception. A communication or timeout error inside ProgramLogin returns 0
		/// instead, so no exception is thrown here and the caller's retry then runs on the new
		/// channel.
		/// </summary>
		private void InicializaServer()
		{
			Set_Appserver(g_direccion,g_servicio);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
		}

        /// <summary>
        /// The values are stored before the channel is built so InicializaServer can later pass the
        /// same pair back in; each call creates a fresh channel.
        /// </summary>
        public void Set_Appserver(string direccion, string servicio)
		{
			g_direccion = direccion;
			g_servicio = servicio;
            this.com = new ServiceWrapper<IKNmEcsriWCF>(direccion, servicio).Channel;
		}
        private void OnChannelFaulted(object sender, System.EventArgs e)
        {
        }
        /// <summary>
        /// Forwards a change set to the service. A null reply is returned to COM as DBNull.Value,
        /// in the first call and in each retry alike.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, Int32 MaxErrors, out Int32 ErrorCount, ref object OwnerData)
        {
            object g_return;
            try
            {
                g_return = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (g_return == null)
                {
                    return System.DBNull.Value;
                }
                else
                {
                    return g_return;
                }
            }
            catch (FaultException excep)
            {
                // FaultException derives from CommunicationException, so it must be caught first.
                // A fault raised by the service is reported as is and never triggers a reconnect.
                throw new COMException(excep.Message);
            }
            catch (CommunicationException)
            {
                // Reconnects and repeats the call once. An exception from this second call leaves
                // the method unwrapped, because sibling catch clauses do not cover code inside a
                // catch block.
                InicializaServer();
                g_return = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (g_return == null)
                {
                    return System.DBNull.Value;
                }
                else
                {
                    return g_return;
                }
            }
            catch (TimeoutException)
            {
                // Unlike most other methods here, a timeout is also answered with a reconnect and
                // one more attempt.
                InicializaServer();
                g_return = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (g_return == null)
                {
                    return System.DBNull.Value;
                }
                else
                {
                    return g_return;
                }
            }
            catch (System.Exception ex)
            {
                // The type name and message are joined with no separator, e.g. a type name
                // immediately followed by its message text.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Normalises the COM arguments into the string and object array the contract needs, then
        /// fetches records. Communication errors and timeouts are each retried once after a
        /// reconnect.
        /// </summary>
        public object AS_GetRecords(string ProviderName, Int32 Count, out Int32 RecsOut, Int32 Options, string CommandText, ref object Params, ref object OwnerData)
        {
            object g_return;
            // A null CommandText is sent as an empty string.
            if (CommandText == null)
            {
                CommandText = "";
            }

            // A DBNull Params becomes "", which is not an array and is wrapped below, so the
            // service receives [""].
            if (Params is DBNull)
            {
                Params = "";
            }

            object[] Params_;
            // An existing object array is passed through unchanged; any other value is wrapped,
            // e.g. Params = 5 gives Params_ = [5].
            if (Params is Object[] && !(Params is System.DBNull))
            {
                Params_ = (Object[])Params;
            }
            else
            {
                Params_ = new Object[1];
                Params_[0] = Params;
            }
            try
            {
                g_return = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params_, ref OwnerData);
                // After each successful call the caller's Params is reset to "". Anything the
                // service writes back into Params_ is not handed back to the caller.
                Params = "";
                return g_return;
            }
            catch (FaultException excep)
            {
                throw new COMException(excep.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                g_return = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params_, ref OwnerData);
                Params = "";
                return g_return;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                g_return = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params_, ref OwnerData);
                Params = "";
                return g_return;
            }

            catch (System.Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Sends a request payload to a named provider. Communication errors are retried once after
        /// a reconnect, while timeouts are reported with the inactivity message.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            Object[] Temp;
            // The cast sits outside the try, so a Data value that is neither DBNull nor an object
            // array raises InvalidCastException directly, not a COMException.
            if (!(Data is System.DBNull))
            {
                Temp = (Object[])Data;
            }
            else
            {
                // DBNull is sent as a one-element array holding an empty string.
                Temp = new Object[1];
                Temp[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, Temp);
            }
            catch (FaultException excep)
            {
                throw new COMException(excep.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, Temp);
            }
            catch (TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + this.Message);
            }

            catch (System.Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Follows the same pattern as AS_DataRequest: one reconnect and retry on communication
        /// errors, and a reported message on timeout.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException excep)
            {
                throw new COMException(excep.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + this.Message);
            }

            catch (System.Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Passes OwnerData by reference so values the service returns reach the COM caller; retry
        /// behaviour matches AS_DataRequest.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException excep)
            {
                throw new COMException(excep.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + this.Message);
            }

            catch (System.Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Row and OwnerData are forwarded unchanged; retry behaviour matches AS_DataRequest.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, Int32 RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException excep)
            {
                throw new COMException(excep.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + this.Message);
            }
            catch (System.Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Never reconnects. A communication error is reported with its own message and a timeout
        /// with the inactivity text.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException excep)
            {
                throw new COMException(excep.Message);
            }
            catch (CommunicationException excep)
            {
                throw new COMException(excep.Message);
            }
            catch (TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + this.Message);
            }
            catch (System.Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's result code along with its output array and error text. This call
        /// is also the one InicializaServer replays.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the call, so the payload of the latest attempt is what a later
                // reconnect resends, even if this login fails.
                g_data_in = p_data_in;
                object[] data_out;
                int r;
                // p_data_in must be an object array. Any other type raises InvalidCastException,
                // which the last catch wraps with its message only and no type name.
                r = com.ProgramLogin((object[])p_data_in, out data_out, out p_txtError);
                p_data_out = data_out;
                return r;
            }
            catch (FaultException excep)
            {
                throw new COMException(excep.Message);
            }
            catch (CommunicationException excep)
            {
                // Communication errors do not throw here. They return 0, set p_data_out to a boxed
                // 0, and put the error text in p_txtError, so callers must check that text.
                p_data_out = 0;
                p_txtError = excep.Message;
                return 0;
            }
            catch (TimeoutException excep)
            {
                // Timeouts are handled the same way as communication errors.
                p_data_out = 0;
                p_txtError = excep.Message;
                return 0;
            }
            catch (System.Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        /// <summary>
        /// Runs the contract's generic operation on an object array and returns its integer result.
        /// No error is retried; communication errors and timeouts both produce the inactivity
        /// message.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            Object[] dataTemp;
            // DBNull is replaced by [""]. The cast of any other value happens outside the try, so
            // a non-array input raises InvalidCastException unwrapped.
            if (pDataIN is System.DBNull)
            {
                dataTemp = new Object[1];
                dataTemp[0] = "";
            }
            else
            {
                dataTemp = (Object[])pDataIN;
            }
            try
            {
                Int32 hre;
                Object[] tempDataOUT;
                hre = com.Generic(dataTemp, out tempDataOUT);
                pDataOUT = tempDataOUT;
                return hre;
            }
            catch (FaultException excep)
            {
                throw new COMException(excep.Message);
            }
            catch (CommunicationException excep)
            {
                throw new COMException(excep.GetType().FullName + this.Message);
            }
            catch (TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + this.Message);
            }
            catch (System.Exception ex)
            {
                throw new COMException(ex.GetType().FullName+ex.Message);
            }
        }

        /// <summary>
        /// Returns the server's date and time. From here through AsignaEmpresa no call reconnects,
        /// and every non-fault error message puts two spaces between the type name and the text.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException excep)
            {
                throw new COMException(excep.Message);
            }
            catch (CommunicationException excep)
            {
                throw new COMException(excep.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + "  " + this.Message);
            }
            catch (System.Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }

            catch (FaultException excep)
            {
                throw new COMException(excep.Message);
            }
            catch (CommunicationException excep)
            {
                throw new COMException(excep.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + "  " + this.Message);
            }
            catch (System.Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// pArrPrograma must be an object array; the service's output array is returned to COM
        /// through pDataOUT.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] data_out;
                com.BuscarPathProgramaArreglo((Object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out data_out);
                pDataOUT = data_out;
            }
            catch (FaultException excep)
            {
                throw new COMException(excep.Message);
            }
            catch (CommunicationException excep)
            {
                throw new COMException(excep.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + "  " + this.Message);
            }
            catch (System.Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// pDataIN must be an object array; the service's integer result is returned unchanged.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                return com.GenerarRMT((Object[])pDataIN);
            }
            catch (FaultException excep)
            {
                throw new COMException(excep.Message);
            }
            catch (CommunicationException excep)
            {
                throw new COMException(excep.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + "  " + this.Message);
            }
            catch (System.Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// pDataIN must be an object array; the call has no result, so only errors reach the
        /// caller.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                com.AsignaEmpresa((Object[])pDataIN);
            }
            catch (FaultException excep)
            {
                throw new COMException(excep.Message);
            }
            catch (CommunicationException excep)
            {
                throw new COMException(excep.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + "  " + this.Message);
            }
            catch (System.Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's result code, output array and error text. Both communication
        /// errors and timeouts trigger one reconnect and a repeated call; an exception from that
        /// repeat escapes unwrapped.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                Object[] data_out;
                int r;

                r = com.EjecutarSQL((Object[])pDataIN, out data_out, out pStError);
                pDataOUT = data_out;
                return r;
            }
            catch (FaultException excep)
            {
                throw new COMException(excep.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                Object[] data_out;
                int r;

                r = com.EjecutarSQL((Object[])pDataIN, out data_out, out pStError);
                pDataOUT = data_out;
                return r;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                Object[] data_out;
                int r;

                r = com.EjecutarSQL((Object[])pDataIN, out data_out, out pStError);
                pDataOUT = data_out;
                return r;
            }
            catch (System.Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing if Set_Appserver was never called. The channel is cast to IClientChannel,
        /// which WCF proxies implement.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                // A faulted channel is aborted rather than closed, because WCF throws when Close
                // is called on a channel in the Faulted state.
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                    return;
                }
                ((IClientChannel)com).Close();
            }
        }
    }
}
