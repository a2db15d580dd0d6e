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

        public object CallInterop(string ProgamId, string method, object[] arrayInputParams)
        {
            try
            {
                Type m_pSmartUtil = Type.GetTypeFromProgID(ProgamId);
                object m_pSmartUtilInstance = Activator.CreateInstance(m_pSmartUtil);
                return m_pSmartUtil.InvokeMember(method, BindingFlags.InvokeMethod, null, m_pSmartUtilInstance, arrayInputParams);

            }
            catch (COMException e)
            {
                throw new Exception("Error code : " + e.ErrorCode.ToString() + ", Error message : " + e.Message, e);
            }
        }

    }
}
