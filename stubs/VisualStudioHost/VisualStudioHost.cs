// Stand-in for Visual Studio as the host of the package: it hands over an AIStudioPackage with
// its "General" options page the way Visual Studio would, without the shell, which needs WPF and
// does not run here. Both objects are made without their constructors (those reach the shell),
// and the page's holders are filled as its constructor fills them.
using System.Reflection;
using System.Runtime.Serialization;
using AIStudio.Options;
using AIStudio.Options.Core;

namespace AIStudio.Stubs
{
    public static class VisualStudioHost
    {
        /// <summary>
        /// A package whose GeneralOptions is a General page with its default settings.
        /// </summary>
        public static AIStudioPackage CreatePackage()
        {
            var options = (GeneralOptions)FormatterServices.GetUninitializedObject(typeof(GeneralOptions));
            Set(options, "_openAI", new ApiProviderOptions("https://api.openai.com/v1/", null,
                "gpt-4o-mini,gpt-4o,o1-preview,o1-mini"));
            Set(options, "_anthropic", new ApiProviderOptions("https://api.anthropic.com/v1/", "2023-06-01",
                "claude-3-5-sonnet-20241022,claude-3-opus-20240229,claude-3-5-haiku-20241022"));
            Set(options, "_google", new ApiProviderOptions("https://generativelanguage.googleapis.com/v1beta/", null,
                "gemini-exp-1206,gemini-1.5-pro-latest,gemini-exp-1114,gemini-1.5-flash-latest"));
            Set(options, "_proxy", new ProxyOptions());
            Set(options, "_timeoutSeconds", 30);

            var package = (AIStudioPackage)FormatterServices.GetUninitializedObject(typeof(AIStudioPackage));
            Set(package, "_generalOptions", options);
            return package;
        }

        private static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }
    }
}
