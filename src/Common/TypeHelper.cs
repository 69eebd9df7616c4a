/*
 * Returns an enum member's Description attribute, found by reflection on the member's field,
 * through one shared instance.
 */
using System.ComponentModel;
using System.Reflection;

namespace PCManualScale.Common
{
    /// <summary>
    /// 类型帮助类
    /// </summary>
    public class TypeHelper
    {
        private static readonly TypeHelper ins = new TypeHelper();
        /// <summary>
        /// 获取实例
        /// </summary>
        public static TypeHelper GetIns()
        {
            return ins;
        }
        /// <summary>
        /// 获取枚举成员的 Description，没有时返回成员名
        /// </summary>
        public string GetDescription<T>(T value)
        {
            string name = value.ToString();
            // A combined or undefined value gives ToString text that names no field, so field is
            // null and that text is returned as is.
            FieldInfo field = typeof(T).GetField(name);
            DescriptionAttribute attribute = field == null ? null : field.GetCustomAttribute<DescriptionAttribute>();
            return attribute == null ? name : attribute.Description;
        }
    }
}
