/*
 * Creates a COM object from its ProgID and calls one of its methods by name, rethrowing COM
 * failures with their HRESULT in the message.
 */
using System;
using System.IO.Compression;
using System.Runtime.InteropServices;

using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PxLibrary;
using PxLibrary.Dados;
using PxLibrary.Util;
using Microsoft.Extensions.Logging;

namespace Resultado.TELBELOR.servico
{
    public class SmartUtilService
    {
        public SmartUtilService()
        {
        }

        public object CallInterop(string programId, string method, object[] arrayInputParams)
        {
            try
            {
                Type tipo = Type.GetTypeFromProgID(programId);
                // A new instance is created on every call, so no object state carries over between
                // calls.
                object instancia = Activator.CreateInstance(tipo);
                return tipo.InvokeMember(method, BindingFlags.InvokeMethod, null, instancia, arrayInputParams);

            }
            catch (COMException e)
            {
                // ErrorCode holds the HRESULT, and the COMException stays attached as the inner
                // exception.
                throw new Exception("Error code : " + e.ErrorCode.ToString() + ", Error message : " + e.Message, e);
            }
        }

    }
}
