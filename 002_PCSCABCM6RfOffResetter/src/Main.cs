/*
 * Entry point that creates one resetter and calls its Reset once, ignoring the returned code.
 */
using System;
using Microsoft.VisualBasic;
using PCSC_ABCM6_RfOff_Resetter;

namespace PCSC_ABCM6_RfOff_Resetter
{
    [Microsoft.VisualBasic.CompilerServices.StandardModule]
    internal sealed class Main
    {
        [STAThread]
        public static void Run() {
            PCSC_ABCM6_RfOff_Resetter.clsResetter resetter = new clsResetter();
            resetter.Reset();
            
        }
    }
}
