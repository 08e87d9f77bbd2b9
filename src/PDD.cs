/*
 * Calls a native security SDK through P/Invoke to get pati tokens, loading the DLL from PDD\32 or
 * PDD\64 by the bitness of the running process. Init starts the SDK. Get_patiForWait reads a token
 * and, when none is ready, calls Init and polls until a token appears or time runs out. PageCode
 * is shared static state that callers set and ApiEncryptClient sends with each relay request.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Torvoza.Kingshop.Api.PDDSafe
{
    public class PDD
    {
        private class PDD32
        {
            /// <summary>
            /// The native loader resolves this relative path at runtime; the two nested classes
            /// differ only in folder.
            /// </summary>
            [DllImport("PDD\\32\\WinSecuritySDK.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void init(string strAppName= "");

            [DllImport("PDD\\32\\WinSecuritySDK.dll")]
            public static extern IntPtr get_pati();
        }
        private class PDD64
        {
            [DllImport("PDD\\64\\WinSecuritySDK.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void init(string strAppName= "");

            [DllImport("PDD\\64\\WinSecuritySDK.dll")]
            public static extern IntPtr get_pati();
        }
        /// <summary>
        /// 单次查看等待返回PATI的时间
        /// </summary>
        private const int singleTimeWaitTime = 500;
        /// <summary>
        /// 等待返回pati的最长的时间(非强制等待时间,轮询时间),超时后将返回空的pati值
        /// </summary>
        private const int defaultWaitTime = 30000;

        public static string PageCode { get; set; }

        /// <summary>
        /// 调用PDD的初始化接口，创建对象和类
        /// </summary>
        public static void Init(bool throwError)
        {
            try
            {
                //先判断是否是64位
                if (Environment.Is64BitProcess)
                {
                    PDD64.init();
                }
                else
                {
                    //如果不是64位，调用32位初始化接口
                    PDD32.init();
                }
            }
            catch (Exception)
            {
                // With throwError false, a missing DLL or a failed init is swallowed and nothing
                // reports it.
                if (throwError) 
                    throw;
            }
        }

        private static string Get_pati()
        {
            if (Environment.Is64BitProcess)
            {
                //判断PDD动态链接库是否是64位
                IntPtr ret = PDD64.get_pati();
                // A null pointer from the SDK gives null, which callers treat as no token.
                return Marshal.PtrToStringAnsi(ret);
            }
            else
            {
                IntPtr ret = PDD32.get_pati();
                return Marshal.PtrToStringAnsi(ret);
            }
        }

        public static string Get_patiForWait()
        {
            return Get_patiForWait(defaultWaitTime);
        }

        public static string Get_patiForWait(int millisecondsTimeout)
        {
            var pati = string.Empty;
            try
            {
                pati = Get_pati();
                // A blank first read triggers one Init. Init(true) rethrows on failure, and the
                // catch below turns that into a returned empty value.
                if (string.IsNullOrWhiteSpace(pati))
                {
                    //对了保证第一次耗时最大,有可能存在第一次未初始化pati
                    Init(true);
                    int iTime = 0;
                    // The loop always runs at least once, even with a timeout of 0. With the
                    // default 30000 ms it sleeps 500 ms per round for at most 60 rounds, about 30
                    // seconds.
                    do
                    {
                        Thread.Sleep(singleTimeWaitTime);
                        //重新获取Pati
                        pati = Get_pati();
                        iTime += singleTimeWaitTime;
                    }
                    while (string.IsNullOrWhiteSpace(pati) && iTime < millisecondsTimeout);
                    if (string.IsNullOrWhiteSpace(pati))
                    {
                        pati = Get_pati();
                    }
                }
            }
            catch (Exception)
            {
                //获取pati失败不影订单解密
            }
            // Never throws; returns the last value read, which can be blank or null.
            return pati;
        }
    }
}
