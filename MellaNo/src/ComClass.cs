using System;
using SynoLin;

namespace MellaNo
{
    public class ComClass
    {
    public SynoLin.IxnelixMv mySOLRETORActiveX = null;



    public ComClass()
    {
        mySOLRETORActiveX = new SynoLin.IxnelixMv(AppDomain.CurrentDomain.BaseDirectory + "a.ocx");
    }
    }
}
