/*
 * Holds the fixed values and texts for the splash sponsor panel, the sponsor page, the user
 * agreement and the disclaimer, as compile-time constants or read-only arrays.
 */
using System.Drawing;

namespace BengYiBeng
{
    internal static class AppInfo
    {
        /// <summary>
        /// Seconds the splash waits before leaving on its own; JobTests expects the exit between
        /// 0.1 s before and 1 s after this value.
        /// </summary>
        public const double SponsorDuration = 5;

        public const string SponsorLabel = "开屏赞助";
        public const string SponsorName = "虚位以待";
        public const string SponsorSlogan = "本位置暂无赞助，欢迎支持作者";
        public const string SponsorButton = "赞助作者";
        public const string NoSponsorButton = "直接进入";
        public const string SponsorPageTip = "自愿赞助，不影响任何游戏功能";
        public const string SponsorPageNote = "赞助完全自愿，不赞助也能使用全部功能。感谢你的支持！";

        // 没有赞助图片：赞助页显示空白面板
        public static readonly Image SponsorLogo = null;

        /// <summary>
        /// Each element is one paragraph of the agreement, and Disclaimer below has the same form;
        /// RuleTests wraps the first paragraph to check Data.Wrap.
        /// </summary>
        public static readonly string[] UserAgreement =
        {
            "欢迎使用蹦一蹦。本软件是一款单机休闲小游戏，使用前请仔细阅读本协议；点击「同意并进入」即表示你已阅读并同意本协议的全部内容。",
            "本软件完全离线运行，不联网，不要求注册或登录，不收集、不上传任何个人信息。",
            "本软件只在本机保存一个设置文件，其中仅有最高分、静音开关和已同意的协议版本；删除该文件即可恢复初始状态。",
            "开屏赞助与「赞助作者」页面仅为展示，赞助完全自愿；不赞助也可以使用全部功能，赞助不带来任何游戏内的好处。",
            "请合理安排游戏时间，适度娱乐，注意休息；未成年人请在监护人的指导下使用。",
            "你可以免费使用本软件，但不得对其进行修改后冒名发布，或用于任何违法用途。"
        };

        public static readonly string[] Disclaimer =
        {
            "本软件按「现状」提供，作者不对其适用于任何特定用途作出保证，也不保证其运行不中断、没有错误。",
            "因使用或无法使用本软件而造成的任何直接或间接损失，包括设置或分数记录的丢失，作者不承担责任。",
            "游戏中的场景、方块、分数与称赞均为虚拟娱乐内容，不具有任何现实价值，不能兑换任何物品。",
            "长时间游戏可能引起眼睛或身体疲劳；如有不适，请立即停止并休息。",
            "作者可以随时更新本协议与本软件，新版本的协议在你再次同意后生效。"
        };
    }
}
