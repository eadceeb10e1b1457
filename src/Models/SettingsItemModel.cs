/*
 * A settings list entry: its title and its position index.
 */
using System;

namespace Quavefen.Models
{
    public class SettingsItemModel
    {
        public string Title { get; set; }
        
        public int Index { get; set; }
    }
}
