using TorriTec.AccountingSync.Contracts;
using System.Collections.Generic;

namespace TorleLix.Agent
{
    /// <summary>
    /// یک نام قراردادی و محل واقعی آن در پایگاه داده حسابداری همین کسب‌وکار.
    /// </summary>
    internal sealed class ContractObject
    {
        public ContractObject(string key, string schema, string name, bool exists)
        {
            Key = key;
            Schema = schema;
            Name = name;
            Exists = exists;
        }

        public string Key { get; }

        public string Schema { get; }

        public string Name { get; }

        public bool Exists { get; }

        public string Type { get; set; }

        /// <summary>
        /// Set when more than one object matches the contract name, listing the candidates.
        /// </summary>
        public List<DatabaseObjectRef> Ambiguous { get; set; }

        /// <summary>نام Quoted شده به شکل [Schema].[Name].</summary>
        public string Quoted => "[" + Schema + "].[" + Name + "]";

        /// <summary>آدرس برای پیام خطا و گزارش.</summary>
        public string Display => Schema + "." + Name;

        public override string ToString() { return Display; }
    }
}
