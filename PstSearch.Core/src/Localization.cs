/*
 * Holds static lookup tables for showing text in Chinese or English. One is an ordered list of
 * Chinese log phrases paired with English renderings. The others are keyed tables where each entry
 * holds a Chinese string followed by its English counterpart. The populated tables are built by
 * field initializers when the type is first touched, so a repeated key in any dictionary
 * initializer would throw during type initialization. Lang holds a language code and starts as
 * "en".
 */
using System.Collections.Generic;

namespace PstSearch.Core
{
    public static partial class Loc
    {
        /// <summary>
        /// This is a public, writable static field with no locking, so any caller can switch it at
        /// any time and every reader sees the shared value.
        /// </summary>
        public static string Lang = "en";

        /// <summary>
        /// The phrases are kept as an array of pairs rather than a dictionary, so their order is
        /// preserved and a repeated key or English value causes no error at startup. A lookup has
        /// to scan the array, and if that scan stops at the first match, the earlier entry wins.
        /// </summary>
        static readonly KeyValuePair<string, string>[] LogPhrases = new[] {
            new KeyValuePair<string, string>("里布/应用/备份书签条件", "Backup/Apply/Save Bookmark condition"),
            new KeyValuePair<string, string>("里布/创建/数据库/缓存", "Creation/Database/Caching"),
            new KeyValuePair<string, string>("工具会话就绪", "Tool session ready"),
            new KeyValuePair<string, string>("显示预览", "Show preview"), new KeyValuePair<string, string>("更新预览", "Update preview"),
            new KeyValuePair<string, string>("出口包", "Package/Output"), new KeyValuePair<string, string>("物品", "items"),
            new KeyValuePair<string, string>("更新完成", "Update complete"),
            new KeyValuePair<string, string>("桥进程退出", "Bridge process exited ended"), new KeyValuePair<string, string>("启动成功", "Start succeeded"),
            new KeyValuePair<string, string>("相应停止", "Response stop"), new KeyValuePair<string, string>("请求停止搜索", "Attempting to stop the search"),
            new KeyValuePair<string, string>("已停止", "Stopped"), new KeyValuePair<string, string>("在进行中", "Previous"),
            new KeyValuePair<string, string>("错误", "Previous"), new KeyValuePair<string, string>("相同预取", "Exact row preloading"),
            new KeyValuePair<string, string>("过滤器缓存调整", "Filtered cache invalidation"),
            new KeyValuePair<string, string>("过滤器不匹配", "Options remain invalid"), new KeyValuePair<string, string>("符合条件", "Exact results"),
            new KeyValuePair<string, string>("结果准备时间", "Results ready"), new KeyValuePair<string, string>("已启动新桥接会话", "New bridge session started with"),
            new KeyValuePair<string, string>("已关闭现有桥接","Existing Bridge closed with"), new KeyValuePair<string, string>("尝试终止不活动或残留的进程","Attempting to terminate an inactive bridge or session process"),
            new KeyValuePair<string, string>("连续桥返回异常","Session bridge returned invalid packet format or chunk"), new KeyValuePair<string, string>("已切换","Switching to"),
            new KeyValuePair<string, string>("选项计数","Select Best"), new KeyValuePair<string, string>("浏览数据库","Browse cached message pack"),
            new KeyValuePair<string, string>("浏览DOM排序","Browse successfully sorted domain list"), new KeyValuePair<string, string>("备份IMAP","Backup backup file opened"),
            new KeyValuePair<string, string>("错误么么么","Error error"), new KeyValuePair<string, string>("想回复邮箱","Multi-Select Email Explorer use cached message session to export message"),
            new KeyValuePair<string, string>("用缓存的领域名","Snapshot and use cached message session to export message"), new KeyValuePair<string, string>("使用缓存的想法","Use cached email results to export eml to disk decoder"),
            new KeyValuePair<string, string>("md文件导出失败","Am-Explorer failed to open MD file to disk"), new KeyValuePair<string, string>("大气浏览器-选择了最新的回复","Use multi-Email Explorer")
        };

        static readonly Dictionary<string, string> En = null;
        static readonly string[] Keys = null;
        static readonly Dictionary<string, Dictionary<string, string>> Others = null;
        static readonly string[] LicIds = null;
        /// <summary>
        /// Each value is a two-element array, with the Chinese text at index 0 and the English text
        /// at index 1. Entries containing {0} are composite format strings and need one argument;
        /// for example, formatting the English "days" entry with 5 gives "5 days remaining". Keys
        /// use the default ordinal, case-sensitive comparer, so "Days" would not find "days".
        /// </summary>
        static readonly Dictionary<string, string[]> LicStr = new Dictionary<string, string[]>() {
            { "hday", new string[] { "运行免费", "Free runs" } },
            { "days", new string[] { "剩余 {0} 天", "{0} days remaining" } },
            { "tool", new string[] { "訪问范围邮箱数量", "Inbox scopes" } },
            { "expires", new string[] { "到期 {0}", "Expires {0}" } },
            { "all", new string[] { "所有文件夹", "All folders" } },
            { "custom", new string[] { "自定义", "Custom" } },
            { "max", new string[] { "最大", "Maximum" } },
            { "sniger", new string[] { "所有新增结果", "All new results" } },
            { "filter_default", new string[] { "使用默认范围", "Using default scope" } },
            { "skippable", new string[] { "连续邮件中文化减去", "Faint jump large sealed conversation scoping" } },
            { "custom_range", new string[] { "自定义范围", "Custom range" } }
        };
        /// <summary>
        /// This field is not readonly, so it can be assigned after type initialization. It starts
        /// null, which means any code that reads it must expect that.
        /// </summary>
        static Dictionary<string, int> _licIdx = null;
        static readonly string[] MailIds = null;
        /// <summary>
        /// The entries use the same two-slot layout as LicStr. The msgBuild and msgWrite entries
        /// embed bold tags in both languages, so whatever displays them must render or strip that
        /// markup. They also take one argument through the {0:,} placeholder.
        /// </summary>
        static readonly Dictionary<string, string[]> MailStr = new Dictionary<string, string[]>() {
            { "packaging", new string[] { "包装文件", "Bundled files" } },
            { "archive_empty", new string[] { "暂无包裹", "No packages" } },
            { "archive_package", new string[] { "归档包裹0个", "Archive 0 email packages" } },
            { "secure_filter", new string[] { "真实度验证", "Ban this one" } },
            { "pkgBuild", new string[] { "正在构建搜索缓存报刊...", "Building search cache results..." } },
            { "msgBuild", new string[] { "<b>正在读取邮件</b>{0:,} 个", "<b>Reading messages</b>{0:,} works" } },
            { "pkgPlan", new string[] { "正在规划邮件报刊...", "Planning email exports..." } },
            { "msgWrite", new string[] { "<b>正在撰写邮件</b>{0:,} 个", "<b>Writing messages</b>{0:,} works" } },
            { "pkgDone", new string[] { "正在完成邮件...", "Exporting email..." } }
        };
        static readonly Dictionary<string, string[]> ScopeNames = null;
        static readonly Dictionary<string, string[]> StartStr = null;
        /// <summary>
        /// The entries use the same two-slot layout. In stat_del the argument follows the Chinese
        /// word but precedes the English one ("已删除 {0}" versus "{0} deleted"). This is why each
        /// language carries its own complete format string instead of the two sharing a fixed word
        /// order.
        /// </summary>
        static readonly Dictionary<string, string[]> UpdTexts = new Dictionary<string, string[]>() {
            { "free", new string[] { "免费模式功能有限", "Free limit reached" } },
            { "stat_del", new string[] { "已删除 {0}", "{0} deleted" } },
            { "stat_err", new string[] { "{0} 错误", "{0} error" } },
            { "pkgZip", new string[] { "正在压缩附件归档...", "Compressing attachment archive..." } },
            { "upTicket", new string[] { "次免费 在线回复", "free online reply" } },
            { "signedIn", new string[] { "<b>已签名</b>到您的Microsoft Outlook帐户", "<b>Signed in</b> to your Microsoft Outlook account" } },
            { "subSheet", new string[] { "<b>子表</b> 已排序根领域名和服务器", "<b>Subtable</b> sorted by root domain names and servers" } },
            { "logged", new string[] { "长期未使用", "Long-term unused" } },
            { "upLabel", new string[] { "试用{0}次在线回复", "Try {0} online replies" } }
        };
    }
}
