using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace MFTAgent
{
    partial class MFTAgentService
    {
        private System.ComponentModel.IContainer components;

        [DebuggerNonUserCode]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        [MTAThread]
        [DebuggerNonUserCode]
        public static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new MFTAgentService() });
        }

        [DebuggerStepThrough]
        private void InitializeComponent()
        {
            ServiceName = ModuleName;
        }
    }
}
