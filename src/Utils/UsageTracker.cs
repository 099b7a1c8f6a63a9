/*
 * Counts prints in ActivationManager.CurrentInfo, saving after each one and notifying
 * OnUsageChanged. It also applies the free-plan rules: a nag at the local limit, a sync every 12
 * hours, and cloud caps.
 */
using System;
using VeltaVo.Licensing;
using VeltaVo.UI;

namespace VeltaVo.Utils
{
    public static class UsageTracker
    {
        public static Action OnUsageChanged { get; set; }

        /// <summary>
        /// Local prints only warn: the count keeps rising and is saved past the limit. With
        /// max_local_prints 300, the 300th print reaches 300 and shows the nag, and so does every
        /// print after it.
        /// </summary>
        public static void IncrementAndCheck(bool isCloud)
        {
            var info = ActivationManager.CurrentInfo;
            if (info == null) return;

            if (isCloud) info.cloud_prints_used++;
            else
            {
                info.local_prints_used++;
                // Check if local limit is reached AFTER increment
                if (info.subscription_type == "free" && info.local_prints_used >= info.max_local_prints)
                {
                    NagWindow.ShowNag("Free Monthly Limit Reached (300 prints).\r\nPlease activate the Basic License for unlimited printing.\r\nلقد وصلت للحد الشهري المجاني (300 طابعة).\r\nيرجى تفعيل نسخة البيسك للحصول على طباعة غير محدودة.", 2);
                }
            }
            ActivationManager.SaveLocal();
            OnUsageChanged?.Invoke();
        }

        public static bool CheckInternetRequirement()
        {
            var info = ActivationManager.CurrentInfo;
            if (info == null) return true;
            
            // Requirement: Must sync once every 12 hours IF Free
            if (info.subscription_type != "free") return true;
            
            if (info.last_sync_date == DateTime.MinValue) return true;
            
            // Only free plans get this far; 12.5 hours since last_sync_date shows the nag and
            // returns false.
            double hoursSinceSync = (DateTime.Now - info.last_sync_date).TotalHours;
            if (hoursSinceSync > 12.0)
            {
                NagWindow.ShowNag("عذرا: النسخة المجانية تتطلب المزامنة كل 12 ساعة.\r\nيرجى النقر على 'تحديث' للاستمرار.", 10);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Basic and free plans stop at max_cloud_prints, so a free record from InitializeFree,
        /// with 0, is never allowed; other plans depend only on cloud_printing_enabled.
        /// </summary>
        public static bool CanPrintCloud()
        {
            var info = ActivationManager.CurrentInfo;
            if (info == null) return false;

            // Check limits BEFORE allowing
            if (info.subscription_type == "basic" || info.subscription_type == "free")
            {
                if (info.cloud_prints_used >= info.max_cloud_prints) return false;
            }
            
            return info.cloud_printing_enabled;
        }
    }
}
