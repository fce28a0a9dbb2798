/*
 * Provides an options page for editing prompt menu items and their shared settings, kept as JSON
 * strings in the user settings store. The constructor seeds four default items, and
 * LoadSettingsFromStorage replaces them with stored ones when present. Child builds the editor
 * control lazily from the current fields. SaveSettingsToStorage first copies the control's state
 * back into the fields, then writes both JSON values and announces the change.
 */
using Microsoft.VisualStudio.Settings;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Settings;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Windows;

namespace AIStudio.Options.Core
{
    public class PromptOptions : UIElementDialogPage
    {
        /// <summary>
        /// Null until Child is first read; Save and Load check it before touching the control.
        /// </summary>
        private MenuItemsEditorControl _control;
        private List<MenuItem> _menuItems;
        private MenuItemsSharedConfig _sharedConfig;

        public PromptOptions()
        {
            _sharedConfig = new MenuItemsSharedConfig();
            // These defaults are used when nothing is stored or the stored list is empty; the
            // {code} text stays in each prompt as literal text.
            _menuItems = new List<MenuItem>
            {
                new MenuItem 
                { 
                    Name = "解释代码", 
                    Prompt = "请解释以下代码的功能：\n{code}",
                    OutputMode = OutputMode.InsertAsComment
                },
                new MenuItem 
                { 
                    Name = "优化代码", 
                    Prompt = "请帮我优化以下代码：\n{code}"
                },
                new MenuItem 
                { 
                    Name = "添加注释", 
                    Prompt = "请为以下代码添加详细的注释：\n{code}"
                },
                new MenuItem 
                { 
                    Name = "查找问题", 
                    Prompt = "请帮我检查以下代码中可能存在的问题：\n{code}"
                }
            };
        }

        public override void SaveSettingsToStorage()
        {
            // 确保在保存前同步控件状态
            if (_control != null)
            {
                // Without this step, edits made in the control would be lost, since the fields
                // only change here or on load.
                _menuItems = _control.GetMenuItems();
                _sharedConfig = _control.GetSharedConfig();
            }

            try
            {
                // If any step below throws, the exception is swallowed and no change notification
                // is sent.
                var settingsManager = new ShellSettingsManager(ServiceProvider.GlobalProvider);
                var settingsStore = settingsManager.GetWritableSettingsStore(SettingsScope.UserSettings);

                // The collection is created on first save so the later SetString calls have a
                // place to write.
                if (!settingsStore.CollectionExists("AIStudio"))
                {
                    settingsStore.CreateCollection("AIStudio");
                }

                // 保存菜单项
                var menuItemsJson = JsonConvert.SerializeObject(_menuItems);
                settingsStore.SetString("AIStudio", "MenuItems", menuItemsJson);

                // 保存共享配置
                var sharedConfigJson = JsonConvert.SerializeObject(_sharedConfig);
                settingsStore.SetString("AIStudio", "SharedConfig", sharedConfigJson);
                
                // 通知菜单项已更改
                MenuItemsManager.NotifyMenuItemsChanged();
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Reads both keys; a missing collection, a missing key, an empty value or a failed read
        /// keeps the current values.
        /// </summary>
        public override void LoadSettingsFromStorage()
        {
            try
            {
                var settingsManager = new ShellSettingsManager(ServiceProvider.GlobalProvider);
                var settingsStore = settingsManager.GetWritableSettingsStore(SettingsScope.UserSettings);

                if (settingsStore.CollectionExists("AIStudio"))
                {
                    // 加载菜单项
                    var menuItemsJson = settingsStore.GetString("AIStudio", "MenuItems", null);
                    if (!string.IsNullOrEmpty(menuItemsJson))
                    {
                        var items = JsonConvert.DeserializeObject<List<MenuItem>>(menuItemsJson);
                        // An empty stored list is ignored so the defaults survive; for example, a
                        // saved "[]" leaves all four seeded items.
                        if (items != null && items.Count > 0)
                        {
                            _menuItems = items;
                        }
                    }

                    // 加载共享配置
                    var sharedConfigJson = settingsStore.GetString("AIStudio", "SharedConfig", null);
                    if (!string.IsNullOrEmpty(sharedConfigJson))
                    {
                        var config = JsonConvert.DeserializeObject<MenuItemsSharedConfig>(sharedConfigJson);
                        if (config != null)
                        {
                            _sharedConfig = config;
                        }
                    }

                    // Pushes the loaded values into an already created control so the open page
                    // shows them.
                    if (_control != null)
                    {
                        _control.LoadMenuItems(_menuItems);
                        _control.LoadSharedConfig(_sharedConfig);
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        protected override UIElement Child
        {
            get
            {
                // Built once and reused; it starts from whatever the fields hold at first access.
                if (_control == null)
                {
                    _control = new MenuItemsEditorControl();
                    _control.LoadMenuItems(_menuItems);
                    _control.LoadSharedConfig(_sharedConfig);
                    // Set after loading, so that loading saves nothing; from here on every edit
                    // in the page is saved.
                    _control.SetParentPage(this);
                }
                return _control;
            }
        }

        /// <summary>
        /// Reflect the last load or save, not unsaved edits still in the control.
        /// </summary>
        public List<MenuItem> MenuItems => _menuItems;
        public MenuItemsSharedConfig SharedConfig => _sharedConfig;
    }
}
