using System.Collections.Generic;

namespace CadView
{
    // ═══════════ Действие (один шаг истории): удаление/добавление элементов на слое ═══════════
    public class EditAction
    {
        /// <summary>
        /// All removed and added entities in this step belong to this layout.
        /// </summary>
        public Layout L;
        public List<KeyValuePair<int, Entity>> Removed = new List<KeyValuePair<int, Entity>>();   // для вставки назад
        public List<Entity> Added = new List<Entity>();
        public string Name;
    }
}
