/*
 * Reads text and JSON resources embedded in the assembly that contains this class.
 * ReadEmbeddedResourceText turns a short file name into a full manifest resource name by suffix
 * match and reads the whole stream as text. ReadEmbeddedResourceJson builds on it and deserializes
 * with case-insensitive property names.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace fenvolix.Utils
{
    /// <summary>
    /// 嵌入资源管理器静态类
    /// </summary>
    public static class EmbeddedResourceManager
    {
        /// <summary>
        /// 获取当前执行程序集
        /// </summary>
        /// <returns>当前执行程序集</returns>
        public static Assembly GetExecutingAssembly() => Assembly.GetExecutingAssembly();

        /// <summary>
        /// 获取当前执行程序集名称
        /// </summary>
        /// <returns>程序集名称</returns>
        public static string GetExecutingAssemblyName() => GetExecutingAssembly().GetName().Name ?? string.Empty;

        /// <summary>
        /// 读取嵌入的资源文件内容
        /// </summary>
        /// <param name="resourceName">资源文件名（只需要文件名，不需要完整路径）</param>
        /// <returns>资源文件内容</returns>
        /// <exception cref="FileNotFoundException">找不到资源文件时抛出</exception>
        /// <exception cref="IOException">读取资源文件失败时抛出</exception>
        public static string ReadEmbeddedResourceText(string resourceName)
        {
            // Called inside this class, so resources are looked up in this class's own assembly,
            // not in the caller's.
            Assembly assembly = GetExecutingAssembly();
            
            // 构建完整的资源名称
            string fullResourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase));
                
            // Matching is by case-insensitive suffix, e.g. "settings.json" finds
            // "App.Data.Settings.json". If several names end the same way, the first one listed
            // wins, and a short name can match the end of a longer one.
            if (string.IsNullOrEmpty(fullResourceName))
            {
                throw new FileNotFoundException($"找不到资源文件: {resourceName}");
            }
            
            using (Stream stream = assembly.GetManifestResourceStream(fullResourceName))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException($"无法读取资源文件: {fullResourceName}");
                }
                
                // StreamReader uses UTF-8 by default and switches encoding if the stream starts
                // with a byte order mark.
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// 读取并反序列化嵌入的 JSON 资源文件
        /// </summary>
        /// <typeparam name="T">目标类型</typeparam>
        /// <param name="resourceName">资源文件名（只需要文件名，不需要完整路径）</param>
        /// <returns>反序列化后的对象</returns>
        public static T ReadEmbeddedResourceJson<T>(string resourceName)
        {
            string jsonContent = ReadEmbeddedResourceText(resourceName);
            
            // Case-insensitive matching lets camelCase JSON keys fill PascalCase properties.
            var result = JsonSerializer.Deserialize<T>(jsonContent, new JsonSerializerOptions 
            { 
                PropertyNameCaseInsensitive = true 
            });
            
            // A resource whose content is the JSON literal null deserializes to null for reference
            // types and is turned into an error here.
            if (result == null)
                throw new JsonException($"无法反序列化资源文件: {resourceName}");
                
            return result;
        }
    }
} 
