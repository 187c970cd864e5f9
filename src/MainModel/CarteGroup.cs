using System.Collections.Generic;

namespace Solredex.CC.MainModel
{
    /// <summary>
    /// 好友分组
    /// </summary>
    public class CarteGroup
    {
        /// <summary>
        /// 组内好友
        /// </summary>
        public List<AccountInfoModel> FriedList { get; set; } = new List<AccountInfoModel>();
    }
}
