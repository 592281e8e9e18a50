/*
 * Supplies the mod's user-facing labels, tooltips and status messages in Russian or English,
 * choosing the language by asking Valheim's Localization singleton on every read. No value is
 * cached: each property or method calls Choose, which rechecks Russian, so a language change in
 * the game shows up the next time text is requested. Most members return fixed pairs of
 * translations. A few take counts, flags or a mode and build their text from pieces.
 */
using System;

namespace InventoryTweaks
{
    /// <summary>Russian UI strings, selected automatically from Valheim's active language.</summary>
    internal static class ModText
    {
        /// <summary>
        /// True only when the Localization singleton exists and its selected language equals
        /// "Russian", ignoring case. If the singleton is not yet created, or any other language is
        /// selected, this is false, so English is the fallback.
        /// </summary>
        internal static bool Russian => Localization.instance != null &&
            string.Equals(
                Localization.instance.GetSelectedLanguage(),
                "Russian",
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Russian text always goes first and English second; swapping the arguments shows the
        /// wrong language. Callers pass both strings already built, so any concatenation in an
        /// argument runs whichever one is returned.
        /// </summary>
        internal static string Choose(string russian, string english) =>
            Russian ? russian : english;

        /// <summary>
        /// Simple labels like this are rebuilt on every read. A caller that stores the returned
        /// string keeps the old language until it reads the property again.
        /// </summary>
        internal static string Combine => Choose("Объединить", "Combine");
        internal static string Reset => Choose("Сброс", "Reset");
        /// <summary>
        /// Only Nearby gets its own label. Every other NearbyStorageMode value, including any added
        /// later, is shown as Here.
        /// </summary>
        internal static string StorageMode(NearbyStorageMode mode) =>
            mode == NearbyStorageMode.Nearby ? Choose("Рядом", "Nearby") : Choose("Сюда", "Here");
        internal static string StorageModeTitle =>
            Choose("Куда переносить предметы", "Storage destination");
        /// <summary>
        /// The Russian and English paragraphs are separated by explicit newline characters. Each
        /// language must keep the same sentence order, so both tooltips describe the modes in the
        /// same way.
        /// </summary>
        internal static string StorageModeHint => Choose(
            "Сюда — перенос похожих предметов только в этот сундук.\n" +
            "Рядом — перенос в доступные загруженные сундуки в указанном радиусе от игрока, начиная с ближайших. Для каждого предмета выбираются сундуки, где уже есть его тип: сначала заполняются совместимые стопки, затем свободные ячейки.\n" +
            "Работает по кнопке «Переместить похожее» или при удержании E (кнопки использования).\n" +
            "Предметы, совпадающие с закреплением своей ячейки, и экипированные предметы остаются у персонажа.\n" +
            "Нажмите для переключения. По умолчанию: Сюда.",
            "Here — transfer similar items into this chest only.\nNearby — transfer into accessible, loaded chests within the selected radius from the player, nearest first. Each item goes only to chests that already contain its type: fill compatible stacks first, then empty cells.\nUse Move similar items or hold E (the Use key).\nItems matching their pinned cells and equipped items stay with the player.\nClick to switch. Default: Here.");
        internal static string StorageRadiusTitle =>
            Choose("Радиус поиска, м", "Search radius, m");
        /// <summary>
        /// The 1–1000 range and the 50 m default appear only as text here. Nothing in this class
        /// checks or applies them.
        /// </summary>
        internal static string StorageRadiusHint => Choose(
            "Расстояние от игрока в метрах (1–1000). По умолчанию 50 м. Число применяется после Enter или выхода из поля. Учитываются только загруженные сундуки, к которым есть доступ; перенос в занятый сундук выполняет его владелец. Inventory Tweaks этой версии нужен у всех игроков и на сервере.",
            "Distance from the player in metres (1–1000). Default 50 m. Press Enter or leave the field to apply. Only loaded, accessible chests are searched; occupied chests receive deposits through their owner. This Inventory Tweaks version is required on all clients and the server.");
        /// <summary>
        /// Joins the two counts between the translated fragments. For example, items 12 and chests
        /// 3 give "Items deposited: 12. Chests: 3" in English.
        /// </summary>
        internal static string NearbyResult(int items, int chests) =>
            Choose("Перенесено предметов: ", "Items deposited: ") + items + Choose(". Сундуков: ", ". Chests: ") + chests;
        internal static string TransferBusy =>
            Choose("Дождитесь завершения переноса предметов.", "Wait for the item transfer to finish.");
        internal static string DepositPending =>
            Choose("Перенос ожидает подтверждения или свободного места. Предметы сохранены в незавершённом переносе персонажа; вернитесь в этот мир к сундуку для завершения.", "Deposit awaits confirmation or inventory space. Items are saved in your character pending transfer; return to this world and chest to finish.");
        internal static string NearbyFailed =>
            Choose("Перенос рядом остановлен. Подробности в логе.", "Nearby deposit stopped. See the log for details.");
        internal static string ResetHint => Choose(
            "Снять все закрепления и очистить фильтр автоподбора текущего персонажа. Остальные настройки и другие персонажи не изменяются.",
            "Clear all slot bindings and the automatic pickup filter for this character. Other settings and other characters are unchanged.");
        internal static string PinsReset => Choose(
            "Закрепления и фильтр автоподбора этого персонажа сброшены.",
            "Slot bindings and the automatic pickup filter for this character have been reset.");
        internal static string FilterHint => Choose(
            "Автоподбор отключён для этого типа предмета. ЛКМ — удалить из фильтра. Добавить: Ctrl + СКМ по предмету в инвентаре.",
            "Automatic pickup is blocked for this item type. Left-click to remove from the filter. Add items with Ctrl + middle-click in the inventory.");
        internal static string InventoryHints => Choose(
            "СКМ - закрепить предмет в ячейке\nКонтрол + СКМ - добавить в фильтр автоподбора",
            "Middle mouse - pin item to slot\nCtrl + middle mouse - add to automatic pickup filter");
        /// <summary>
        /// Returns the action the button would perform, not the current state. When shown is true
        /// the label reads "Hide filter", and when false it reads "Show filter".
        /// </summary>
        internal static string FilterVisibility(bool shown) => shown
            ? Choose("Скрыть фильтр", "Hide filter")
            : Choose("Показать фильтр", "Show filter");
        internal static string FilterVisibilityTitle =>
            Choose("Отображение фильтра", "Filter visibility");
        internal static string PinBorderTitle =>
            Choose("Обводка закреплённых ячеек", "Pinned slot borders");
        /// <summary>
        /// Joins a sentence that depends on the state with a suffix shared by both states. The
        /// suffix begins with a space to separate the sentences. For example, enabled false in
        /// English gives "Brown button: borders are off. Click to hide them." with "off" and "show"
        /// instead, that is, "Brown button: borders are off. Click to show them. Lock icons remain.
        /// Saved for this character."
        /// </summary>
        internal static string PinBorderHint(bool enabled) =>
            (enabled
                ? Choose("Жёлтая кнопка: обводка включена. Нажмите, чтобы скрыть рамки.",
                         "Yellow button: borders are on. Click to hide them.")
                : Choose("Коричневая кнопка: обводка выключена. Нажмите, чтобы показать рамки.",
                         "Brown button: borders are off. Click to show them.")) +
            Choose(" Значки закрепления остаются. Настройка сохраняется для персонажа.",
                   " Lock icons remain. Saved for this character.");
        internal static string FilterVisibilityHint => Choose(
            "Показывает или скрывает иконки под кнопками. Фильтр автоподбора продолжает работать, даже когда иконки скрыты. Сохраняется для текущего персонажа.",
            "Show or hide the icons below the buttons. Automatic pickup filtering stays active while the icons are hidden. Saved for this character.");

        /// <summary>
        /// true maps to Strict and false to Free, matching the two modes described in ModeHint.
        /// </summary>
        internal static string Mode(bool strict) => strict
            ? Choose("Строго", "Strict")
            : Choose("Свободно", "Free");

        internal static string CombineHint => Choose(
            "Объединяет стопки и расставляет предметы по закреплённым ячейкам. Чужие предметы перемещаются в свободные ячейки, если есть место.",
            "Combines stacks and places items into their pinned cells. Foreign occupants move to free suitable cells when space is available.");

        internal static string CombiningModeTitle => Choose("Режим объединения", "Stack combining mode");
        /// <summary>
        /// The mode letters A and M are the same in both languages, so the short labels shown
        /// elsewhere need no translation to match this hint.
        /// </summary>
        internal static string CombiningModeHint => Choose(
            "A — автоматическое объединение после подбора предметов.\nM — ручное объединение кнопкой «Объединить».\nНажмите, чтобы переключить. По умолчанию: A.",
            "A — combine automatically after picking up items.\nM — combine manually with the Combine button.\nClick to switch. Default: A.");
        internal static string ModeTitle => Choose("Режим автоподбора", "Automatic pickup mode");

        internal static string ModeHint => Choose(
            "Строго: закреплённые ячейки принимают только подходящие предметы.\nСвободно: автоподбор может занять их другими предметами.\nНажмите, чтобы переключить режим.",
            "Strict: pinned slots only accept matching pickups.\nFree: other pickups can also occupy these slots.\nClick to switch mode.");

        internal static string PinnedHint => Choose(
            "Закреплённая ячейка. Средняя кнопка мыши — снять закрепление.",
            "Pinned slot. Middle-click to unpin.");

        internal static string InvalidPins => Choose(
            "Не удалось прочитать сохранённые закрепления.",
            "Could not read saved slot bindings.");

        internal static string SaveFailed => Choose(
            "Не удалось записать закрепления персонажа на диск. Подробности в логе.",
            "Could not save character bindings to disk. See the log for details.");

        internal static string PutDownItem => Choose(
            "Сначала положите переносимый предмет.",
            "Put down the dragged item first.");

        internal static string NothingToCombine => Choose(
            "Нет стопок для объединения или доступных перемещений.",
            "No stacks to combine or available item moves.");

        /// <summary>
        /// Reports freed slots first, then moved items. For example, freed 2 and moved 5 give
        /// "Slots freed: 2. Items moved: 5" in English, or "Освобождено ячеек: 2. Перемещено: 5" in
        /// Russian.
        /// </summary>
        internal static string Combined(int freed, int moved) =>
            Choose("Освобождено ячеек: ", "Slots freed: ") + freed +
            Choose(". Перемещено: ", ". Items moved: ") + moved;

        internal static string CannotPlace => Choose(
            "Предметы нельзя объединить или ячейка закреплена за другим предметом. Средняя кнопка мыши — снять закрепление.",
            "These items cannot be stacked, or the slot is pinned to another item. Middle-click to unpin.");

        /// <summary>
        /// Both prefixes end with a colon and a space, so a caller can append the crafter name or
        /// quality value directly.
        /// </summary>
        internal static string Creator => Choose("Создатель: ", "Crafter: ");
        internal static string Quality => Choose("Качество: ", "Quality: ");
    }
}
