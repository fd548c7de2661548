/*
 * Declares a native function in F5FRKJNH.dll that takes a reader name and PIN bytes and fills a
 * caller-supplied buffer with the portrait, passing its size by reference.
 */
using System;
using System.Runtime.InteropServices;

namespace FaceCooperation
{
    class FJKJNHApi
    {
        [DllImport(@"C:\Program Files\OQS-Auth\OqsAuth\lib\F5FRKJNH.dll", CharSet = CharSet.Unicode)]
        public static extern int FJKJNH_GetPortraitR(
            String readerName, //カードリーダ名称
            Byte[] pPin, //暗証番号
            UInt32 dwPinLen,  //暗証番号長
            Byte[] pPortrait, //写真
            ref UInt32 pdrPortraitSize //写真サイズ
       );
    }
}
