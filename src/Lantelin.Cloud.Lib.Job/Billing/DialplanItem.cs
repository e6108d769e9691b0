/*
 * Plain data holder for one dialplan entry with three virtual, settable properties.
 */
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace Lantelin.Cloud.Lib.Job.Billing {
    public class DialplanItem {
        public virtual string Transfertype { get; set; }
        public virtual string Number { get; set; }
        public virtual bool HangupAfter { get; set; }
    
    
        /// <summary>
        /// Sets nothing, so both strings start null and HangupAfter starts false.
        /// </summary>
        public DialplanItem() {
    
         
        }
    }
}
