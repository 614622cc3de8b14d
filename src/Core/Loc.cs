/*
 * Translates UI text between Russian and English by looking up a string key in one static table of
 * (Russian, English) pairs and returning the half that matches the current language. The current
 * language is read lazily from PlayerPrefs the first time anything asks for it, and Set writes it
 * back and notifies subscribers. T is the basic lookup, F formats the looked-up text with
 * arguments, and Pick chooses between two literal strings that are not in the table. The loaded
 * flag, the cached language and the OnChanged event are static state, and ResetStatics clears that
 * state when a play session starts.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Firewall.Core
{
    /// <summary>
    /// Простейшая локализация RU / EN без внешних пакетов: словарь ключ → (русский, английский).
    /// Выбранный язык хранится в PlayerPrefs. Тексты способностей
    /// занесены в тот же словарь под ключами ab.&lt;класс&gt;.&lt;поле&gt;.
    /// </summary>
    public static class Loc
    {
        /// <summary>
        /// PlayerPrefs key holding the chosen language as the integer value of the Language enum.
        /// Set writes it and EnsureLoaded reads it, clamping the value into 0..1.
        /// </summary>
        private const string PrefKey = "settings.language";

        /// <summary>
        /// Each key maps to a tuple in (ru, en) order, and T returns en only when Current is
        /// English, so the order inside every pair matters. The collection initializer calls Add
        /// for each entry, so a repeated key throws while the type is initialized, and every Loc
        /// member then fails. Entries with {0}, {1} and so on are format strings meant for F, where
        /// placeholders bind by index, not by position. For example, ab.SolarLance.stats uses {1}
        /// before {0}, so F("ab.SolarLance.stats", time, length, turns, dmg) still puts the length
        /// first. An ab.&lt;class&gt; entry does not have every field: for example ab.SolarBurst
        /// has no .desc, and T returns a missing key unchanged. Rich-text color tags and \n line
        /// breaks pass through T untouched.
        /// </summary>
        private static readonly Dictionary<string, (string ru, string en)> Table =
            new Dictionary<string, (string ru, string en)>
            {
                // Главное меню
                { "menu.subtitle", ("Последний огонёк против тьмы", "The last little flame against the dark") },
                { "menu.play", ("ИГРАТЬ", "PLAY") },
                { "menu.start", ("СТАРТ", "START") },
                { "lobby.title", ("ПОДГОТОВКА", "PREPARATION") },
                { "lobby.begin", ("НАЧАТЬ", "BEGIN") },
                { "menu.settings", ("НАСТРОЙКИ", "SETTINGS") },
                { "menu.quit", ("ВЫХОД", "QUIT") },
                { "menu.controls", ("WASD — движение   ·   1 / 2 — активные способности   ·   Esc — пауза   ·   атака автоматическая",
                                    "WASD — move   ·   1 / 2 — active abilities   ·   Esc — pause   ·   attacks are automatic") },
                // Настройки
                { "settings.title", ("НАСТРОЙКИ", "SETTINGS") },
                { "settings.master", ("Общая громкость", "Master volume") },
                { "settings.music", ("Музыка", "Music") },
                { "settings.sfx", ("Эффекты", "Effects") },
                { "settings.tab.sound", ("ЗВУКИ", "SOUND") },
                { "settings.tab.language", ("ЯЗЫК", "LANGUAGE") },
                { "settings.tab.controls", ("УПРАВЛЕНИЕ", "CONTROLS") },
                { "settings.controlsText", ("<color=#FFD98A>WASD / стрелки</color> — движение\n" +
                                            "<color=#FFD98A>1</color> — активная способность 1\n" +
                                            "<color=#FFD98A>2</color> — активная способность 2\n" +
                                            "<color=#FFD98A>Esc</color> — пауза / назад\n" +
                                            "<color=#FFD98A>1–4, стрелки + Enter</color> — выбор улучшения\n" +
                                            "Атака автоматическая — по ближайшему врагу\n\n" +
                                            "<color=#C9B8FF>Геймпад:</color> стик — движение, X / Y — способности, B — назад, Start — пауза",
                                           "<color=#FFD98A>WASD / arrows</color> — move\n" +
                                            "<color=#FFD98A>1</color> — active ability 1\n" +
                                            "<color=#FFD98A>2</color> — active ability 2\n" +
                                            "<color=#FFD98A>Esc</color> — pause / back\n" +
                                            "<color=#FFD98A>1–4, arrows + Enter</color> — choose an upgrade\n" +
                                            "Attacks are automatic — at the nearest enemy\n\n" +
                                            "<color=#C9B8FF>Gamepad:</color> stick — move, X / Y — abilities, B — back, Start — pause") },
                { "settings.language", ("Язык", "Language") },
                { "settings.back", ("НАЗАД", "BACK") },
                { "lang.name", ("Русский", "English") },
                // Пауза
                { "pause.title", ("ПАУЗА", "PAUSED") },
                { "pause.resume", ("ПРОДОЛЖИТЬ", "RESUME") },
                { "pause.restart", ("ЗАНОВО", "RESTART") },
                { "pause.settings", ("НАСТРОЙКИ", "SETTINGS") },
                { "pause.menu", ("В ГЛАВНОЕ МЕНЮ", "MAIN MENU") },
                { "pause.controls", ("WASD — движение   ·   1 / 2 — активные способности   ·   Esc — пауза",
                                     "WASD — move   ·   1 / 2 — active abilities   ·   Esc — pause") },
                // Экран конца
                { "over.title", ("ТЫ УГАС", "YOU FADED") },
                { "over.damage", ("Тьма поглотила последний огонёк", "The darkness swallowed the last flame") },
                { "over.faded", ("Свет угас", "The light went out") },
                { "over.restart", ("ЗАНОВО", "RESTART") },
                { "over.menu", ("В МЕНЮ", "MAIN MENU") },
                // Победа над Пожирателем
                { "win.title", ("СВЕТ ВЫЖИЛ", "THE LIGHT SURVIVES") },
                { "win.boss", ("Пожиратель повержен", "The Devourer is defeated") },
                { "win.menu", ("В МЕНЮ", "MAIN MENU") },
                { "win.again", ("ЕЩЁ РАЗ", "PLAY AGAIN") },
                { "stats.format", ("Время: {0}\nУровень: {1}\nУбито: {2}\nИскр собрано: {3}",
                                   "Time: {0}\nLevel: {1}\nKills: {2}\nSparks collected: {3}") },
                // Сундуки и волна тьмы
                { "hud.chest", ("ПОЯВИЛСЯ СУНДУК!", "A CHEST APPEARED!") },
                { "hud.darkness", ("ВОЛНА ТЬМЫ! Держись у жаровен", "DARKNESS WAVE! Stay near the braziers") },
                { "hud.darknessEnd", ("Тьма отступает", "The darkness recedes") },
                { "hud.darknessTimer", ("ВОЛНА ТЬМЫ  {0} с", "DARKNESS  {0} s") },
                { "chest.title", ("СУНДУК", "TREASURE CHEST") },
                { "chest.take", ("ЗАБРАТЬ", "TAKE") },
                { "stats.shards", ("Осколки тьмы: +{0}  (всего {1})", "Shadow shards: +{0}  (total {1})") },
                { "menu.currency", ("Осколки тьмы: {0}", "Shadow shards: {0}") },
                // Способности — названия и короткие метки
                // ключ ab.<класс>.name — название, ab.<класс>.short — короткая метка,
                // .desc — описание, .shop — текст для магазина.
                { "ab.SolarBurst.name", ("Солнечный взрыв", "Solar Burst") },
                { "ab.SolarBurst.short", ("ВЗРЫВ", "BURST") },
                { "ab.SolarBurst.shop", ("Взрыв огня вокруг Ember.", "A burst of fire around Ember.") },
                { "ab.BlazeDash.name", ("Огненный рывок", "Blaze Dash") },
                { "ab.BlazeDash.short", ("РЫВОК", "DASH") },
                { "ab.BlazeDash.shop", ("Рывок сквозь врагов, прожигает путь.", "Dash through enemies, burning the path.") },
                { "ab.OrbitingFlames.name", ("Огненные сферы", "Orbiting Flames") },
                { "ab.OrbitingFlames.short", ("СФЕРЫ", "ORBS") },
                { "ab.OrbitingFlames.desc", ("Вокруг Ember несколько секунд кружат огненные сферы и жгут всех, кого коснутся.",
                                             "Fire orbs circle Ember for a few seconds, burning everything they touch.") },
                { "ab.OrbitingFlames.shop", ("Сферы кружат вокруг и жгут врагов.", "Orbs circle you and burn enemies.") },
                { "ab.Meteor.name", ("Метеор", "Meteor") },
                { "ab.Meteor.short", ("МЕТЕОР", "METEOR") },
                { "ab.Meteor.desc", ("Через миг на самую плотную толпу рядом падает метеор: мощный удар по площади и горящая земля.",
                                     "A meteor strikes the densest crowd nearby: a heavy area hit and burning ground.") },
                { "ab.Meteor.shop", ("Удар по толпе + горящая земля.", "Hits a crowd + burning ground.") },
                { "ab.FlameTrail.name", ("Огненный след", "Flame Trail") },
                { "ab.FlameTrail.short", ("СЛЕД", "TRAIL") },
                { "ab.FlameTrail.desc", ("Ember ускоряется и оставляет за собой полосу огня — веди толпу через пламя.",
                                         "Ember speeds up and leaves a trail of fire — lead the crowd through it.") },
                { "ab.FlameTrail.shop", ("Ускорение и полоса огня за тобой.", "Speed boost and a trail of fire.") },
                { "ab.Phoenix.name", ("Феникс", "Phoenix") },
                { "ab.Phoenix.short", ("ФЕНИКС", "PHOENIX") },
                { "ab.Phoenix.desc", ("Ember вспыхивает: восстанавливает свет, становится неуязвимым и обжигает всех вокруг.",
                                      "Ember flares up: restores light, becomes invulnerable and scorches everyone around.") },
                { "ab.Phoenix.shop", ("Свет, неуязвимость и вспышка.", "Light, invulnerability and a blast.") },
                { "ab.ChainSpark.name", ("Цепная искра", "Chain Spark") },
                { "ab.ChainSpark.short", ("ЦЕПЬ", "CHAIN") },
                { "ab.ChainSpark.desc", ("Искра бьёт ближайшего врага и перескакивает по цепочке на следующих.",
                                         "A spark hits the nearest enemy and jumps from foe to foe.") },
                { "ab.ChainSpark.shop", ("Искра прыгает между врагами.", "A spark jumps between enemies.") },
                { "ab.Beacon.name", ("Маяк", "Beacon") },
                { "ab.Beacon.short", ("МАЯК", "BEACON") },
                { "ab.Beacon.desc", ("Ставит огненный маяк: в его круге Ember восстанавливает свет, враги горят, а волна тьмы не страшна.",
                                     "Places a fire beacon: inside its circle Ember regains light, enemies burn and the darkness wave is harmless.") },
                { "ab.Beacon.shop", ("Зона света: лечит и жжёт.", "A zone that heals and burns.") },
                { "ab.SolarLance.name", ("Солнечное копьё", "Solar Lance") },
                { "ab.SolarLance.short", ("КОПЬЁ", "LANCE") },
                { "ab.SolarLance.desc", ("Луч солнечного огня вращается вокруг Ember и выжигает всё на своём пути.",
                                         "A beam of solar fire spins around Ember, scorching everything in its path.") },
                { "ab.SolarLance.shop", ("Вращающийся луч вокруг тебя.", "A beam spinning around you.") },
                { "ab.PiercingRay.name", ("Пронзающий луч", "Piercing Ray") },
                { "ab.PiercingRay.short", ("ЛУЧ", "RAY") },
                { "ab.PiercingRay.shop", ("Шанс выстрела-луча сквозь всех.", "Chance of a shot that pierces all.") },
                { "ab.TripleSpark.name", ("Тройная искра", "Triple Spark") },
                { "ab.TripleSpark.short", ("ТРОЙНОЙ", "TRIPLE") },
                { "ab.TripleSpark.shop", ("Шанс утроить каждый выстрел.", "Chance to triple every shot.") },
                { "ab.Ignite.name", ("Поджог", "Ignite") },
                { "ab.Ignite.short", ("ПОДЖОГ", "IGNITE") },
                { "ab.Ignite.desc", ("Попадания с шансом поджигают врага: он горит несколько секунд.",
                                     "Hits may set the enemy on fire: it burns for a few seconds.") },
                { "ab.Ignite.shop", ("Попадания поджигают врагов.", "Hits set enemies on fire.") },
                { "ab.ShadowBurst.name", ("Взрывные тени", "Shadow Burst") },
                { "ab.ShadowBurst.short", ("ВЗРЫВЫ", "BURSTS") },
                { "ab.ShadowBurst.desc", ("Погибший враг с шансом взрывается и ранит соседей — бывают цепочки.",
                                          "A dying enemy may explode and hurt its neighbours — chains happen.") },
                { "ab.ShadowBurst.shop", ("Враги взрываются при смерти.", "Enemies explode on death.") },
                { "ab.CriticalFire.name", ("Критический огонь", "Critical Fire") },
                { "ab.CriticalFire.short", ("КРИТ", "CRIT") },
                { "ab.CriticalFire.desc", ("Каждый выстрел с шансом наносит многократный урон.",
                                           "Every shot may deal multiplied damage.") },
                { "ab.CriticalFire.shop", ("Шанс двойного урона.", "Chance of double damage.") },
                { "ab.LightLeech.name", ("Вампиризм света", "Light Leech") },
                { "ab.LightLeech.short", ("ВАМПИР", "LEECH") },
                { "ab.LightLeech.desc", ("Часть нанесённого урона возвращается Ember светом.",
                                         "Part of the damage you deal returns to Ember as light.") },
                { "ab.LightLeech.shop", ("Урон возвращает свет.", "Damage restores light.") },
                { "ab.Reflection.name", ("Отражение", "Reflection") },
                { "ab.Reflection.short", ("ОТРАЖ.", "REFLECT") },
                { "ab.Reflection.desc", ("Получая удар, Ember выпускает огненное кольцо и ранит всех рядом.",
                                         "When hit, Ember releases a ring of fire that hurts everyone nearby.") },
                { "ab.Reflection.shop", ("Удар по тебе — кольцо огня.", "Getting hit releases a fire ring.") },
                { "ab.SecondWind.name", ("Второе дыхание", "Second Wind") },
                { "ab.SecondWind.short", ("ДЫХАНИЕ", "WIND") },
                { "ab.SecondWind.desc", ("Один раз за забег, угаснув, Ember вспыхивает снова и обжигает всех вокруг.",
                                         "Once per run, when Ember fades it flares up again and scorches everything around.") },
                { "ab.SecondWind.shop", ("Одно возрождение за забег.", "One revival per run.") },
                { "ab.Magnet.name", ("Магнит", "Magnet") },
                { "ab.Magnet.short", ("МАГНИТ", "MAGNET") },
                { "ab.Magnet.desc", ("Опыт и искры притягиваются с вдвое большего расстояния.",
                                     "XP and sparks are pulled in from twice the distance.") },
                { "ab.Magnet.shop", ("Радиус сбора ×2.", "Pickup radius ×2.") },
                { "ab.FireStep.name", ("Огненная поступь", "Fire Step") },
                { "ab.FireStep.short", ("ПОСТУПЬ", "STEP") },
                { "ab.FireStep.desc", ("На бегу Ember оставляет огненный след: он горит пару секунд и жжёт врагов, идущих по нему.",
                                       "While running, Ember leaves a trail of fire that burns for a few seconds, scorching enemies that follow.") },
                { "ab.FireStep.shop", ("Горящий след за Ember.", "A burning trail behind Ember.") },
                // Панель способностей и карточки улучшений
                { "ability.tag.active", ("Активная · клавиша {0}", "Active · key {0}") },
                { "ability.stats", ("Урон: {0}   ·   Перезарядка: {1}   ·   Свет: {2}",
                                    "Damage: {0}   ·   Cooldown: {1}   ·   Light: {2}") },
                { "ability.cdCost", ("Перезарядка: {0}   ·   Цена: {1} света",
                                     "Cooldown: {0}   ·   Cost: {1} light") },
                { "ab.OrbitingFlames.stats", ("• {0} сферы кружат {1}\n• {2} урона за касание (одного врага — раз в {3})",
                                              "• {0} orbs circle for {1}\n• {2} damage per touch (same enemy once every {3})") },
                { "ab.Meteor.stats", ("• Падает через {0} на самую плотную толпу\n• {1} урона в радиусе {2}\n• Земля горит: {3} урона/с ещё {4}",
                                      "• Lands after {0} on the densest crowd\n• {1} damage in a {2} radius\n• Burning ground: {3} damage/s for {4}") },
                { "ab.FlameTrail.stats", ("• Длится {0}, скорость +{1}\n• Пламя за тобой: {2} урона/с, каждое пятно горит {3}",
                                          "• Lasts {0}, speed +{1}\n• Fire behind you: {2} damage/s, each patch burns {3}") },
                { "ab.Phoenix.stats", ("• Мгновенно +{0} света ({1} от максимума)\n• Неуязвимость {2}\n• Вспышка: {3} урона всем в радиусе {4}",
                                       "• Instantly +{0} light ({1} of max)\n• Invulnerable for {2}\n• Blast: {3} damage to everyone within {4}") },
                { "ab.ChainSpark.stats", ("• {0} урона ближайшему врагу (до {1})\n• Перескакивает до {2} раз, −{3} урона за прыжок",
                                          "• {0} damage to the nearest enemy (up to {1})\n• Jumps up to {2} times, −{3} damage per jump") },
                { "ab.Beacon.stats", ("• Стоит {0}, радиус {1}\n• Внутри: +{2} света/с, защита от волны тьмы\n• Враги в круге горят: {3} урона/с",
                                      "• Lasts {0}, radius {1}\n• Inside: +{2} light/s, safe from the darkness wave\n• Enemies inside burn: {3} damage/s") },
                { "ab.SolarLance.stats", ("• Луч длиной {1} вращается {0} ({2} оборота)\n• ≈{3} урона каждому, кого заденет",
                                          "• A {1} beam spins for {0} ({2} turns)\n• ≈{3} damage to each enemy it sweeps") },
                { "ability.passiveStats", ("Шанс: {0}   ·   Урон: {1}", "Chance: {0}   ·   Damage: {1}") },
                { "ability.critStats", ("Шанс: {0}   ·   Урон: {1}", "Chance: {0}   ·   Damage: {1}") },
                { "ability.leechStats", ("Возврат светом: {0} урона", "Returned as light: {0} of damage") },
                { "ability.windStats", ("Свет при возрождении: {0}", "Light on revival: {0}") },
                { "ability.magnetStats", ("Радиус сбора: {0}", "Pickup radius: {0}") },
                { "ability.damageStats", ("Урон: {0}", "Damage: {0}") },
                { "ability.used", ("Использовано", "Used") },
                // Меню: сложность, магазин (экран «снаряжение»)
                { "menu.shop", ("МАГАЗИН", "SHOP") },
                // Сложности и прогрессия
                { "menu.difficulty", ("СЛОЖНОСТЬ: {0}", "DIFFICULTY: {0}") },
                { "menu.difficultyLocked", ("Закрыто: «{0}» — победите Пожирателя на «{1}»",
                                            "Locked: \"{0}\" — defeat the Devourer on \"{1}\"") },
                { "menu.difficultyAll", ("Все сложности открыты", "All difficulties unlocked") },
                { "diff.spark", ("Искра", "Spark") },
                { "diff.flame", ("Пламя", "Flame") },
                { "diff.inferno", ("Пожар", "Inferno") },
                { "diff.sum.count", ("врагов {0}", "enemies {0}") },
                { "diff.sum.hp", ("здоровье {0}", "health {0}") },
                { "diff.sum.dmg", ("урон {0}", "damage {0}") },
                { "diff.sum.speed", ("скорость {0}", "speed {0}") },
                { "diff.sum.elite", ("элиты {0}", "elites {0}") },
                { "diff.sum.drop", ("искр {0}", "sparks {0}") },
                { "diff.sum.shards", ("осколков {0}", "shards {0}") },
                { "diff.base", ("Базовая сложность", "Base difficulty") },
                { "win.unlocked", ("Открыта сложность «{0}»!", "Difficulty \"{0}\" unlocked!") },
                { "shop.title", ("МАГАЗИН", "SHOP") },
                { "shop.loadout", ("СНАРЯЖЕНИЕ", "LOADOUT") },
                { "shop.actives", ("АКТИВНЫЕ  ·  клавиши 1 и 2", "ACTIVE  ·  keys 1 and 2") },
                { "shop.passives", ("ПАССИВНЫЕ  ·  слоты 3 и 4", "PASSIVE  ·  slots 3 and 4") },
                { "shop.buy", ("КУПИТЬ · {0}", "BUY · {0}") },
                { "shop.toSlot", ("В слот {0}", "To slot {0}") },
                { "shop.inSlot", ("Слот {0}", "Slot {0}") },
                { "shop.slot", ("Слот {0}", "Slot {0}") },
                { "hud.light", ("СВЕТ", "LIGHT") },
                { "hud.xp", ("ОПЫТ", "XP") },
                { "hud.bossWarning", ("ПОЖИРАТЕЛЬ ПРОБУЖДАЕТСЯ", "THE DEVOURER AWAKENS") },
                { "hud.bossEnraged", ("ПОЖИРАТЕЛЬ В ЯРОСТИ", "THE DEVOURER IS ENRAGED") },
                { "boss.name", ("ПОЖИРАТЕЛЬ", "THE DEVOURER") },
                // Слоты и описания способностей
                { "ability.short.0", ("ВЗРЫВ", "BURST") },
                { "ability.short.1", ("РЫВОК", "DASH") },
                { "ability.short.2", ("ЛУЧ", "RAY") },
                { "ability.short.3", ("ТРОЙНОЙ", "TRIPLE") },
                { "ability.short.4", ("НОВА", "NOVA") },
                { "ability.short.5", ("ЩИТ", "SHIELD") },
                { "ability.title.0", ("Солнечный взрыв", "Solar Burst") },
                { "ability.title.1", ("Огненный рывок", "Blaze Dash") },
                { "ability.title.2", ("Пронзающий луч", "Piercing Ray") },
                { "ability.title.3", ("Тройная искра", "Triple Spark") },
                { "ability.title.4", ("Огненная нова", "Fire Nova") },
                { "ability.title.5", ("Искровой щит", "Spark Shield") },
                { "ability.tag.0", ("Активная · клавиша 1", "Active · key 1") },
                { "ability.tag.1", ("Активная · клавиша 2", "Active · key 2") },
                { "ability.tag.2", ("Пассивная", "Passive") },
                { "ability.tag.3", ("Пассивная", "Passive") },
                { "ability.tag.4", ("Автоматическая", "Automatic") },
                { "ability.tag.5", ("Защита", "Defense") },
                { "ability.desc.0", ("Вспышка солнечного огня вокруг Ember: {0} урона всем врагам в радиусе {1}.\n\nСтоимость: {2} света   ·   Перезарядка: {3}",
                                     "A flash of solar fire around Ember: {0} damage to every enemy within {1}.\n\nCost: {2} light   ·   Cooldown: {3}") },
                { "ability.desc.1", ("Рывок на {0} в сторону движения. Прожигает всех врагов на пути: {1} урона.\n\nСтоимость: {2} света   ·   Перезарядка: {3}",
                                     "Dash {0} in the move direction, burning every enemy on the way: {1} damage.\n\nCost: {2} light   ·   Cooldown: {3}") },
                { "ability.desc.2", ("С шансом {0} выстрел становится лучом: летит сквозь всех врагов до края карты, урон ×{1}.\n\nШанс растёт с улучшениями.",
                                     "{0} chance for a shot to become a ray that pierces every enemy up to the map edge, damage ×{1}.\n\nThe chance grows with upgrades.") },
                { "ability.desc.3", ("С шансом {0} Ember выпускает сразу три огненные искры — в разных врагов.\n\nШанс растёт с улучшениями.",
                                     "{0} chance for Ember to fire three sparks at once — at different enemies.\n\nThe chance grows with upgrades.") },
                { "ability.desc.4", ("Срабатывает сама, когда рядом собираются враги: волна огня {0} урона в радиусе {1}.\n\nСтоимость: {2} света   ·   Перезарядка: {3}",
                                     "Triggers by itself when enemies crowd around: a fire wave dealing {0} damage within {1}.\n\nCost: {2} light   ·   Cooldown: {3}") },
                { "ability.desc.5", ("Поглощает следующий удар целиком — свет не теряется. Зарядов: {0}.\n\nВосстановление заряда: {1}",
                                     "Fully absorbs the next hit — no light is lost. Charges: {0}.\n\nCharge recovery: {1}") },
                { "unit.m", ("м", "m") },
                { "unit.s", ("с", "s") },
                { "ability.ready", ("Готово", "Ready") },
                { "ability.cooldown", ("Перезарядка: {0} с", "Cooldown: {0} s") },
                { "ability.charges", ("Зарядов: {0}", "Charges: {0}") },
                { "ability.always", ("Работает всегда", "Always active") },
                { "upgrade.header", ("УРОВЕНЬ {0}  —  выбери улучшение", "LEVEL {0}  —  choose an upgrade") },
                { "upgrade.hint", ("Клавиши 1–4 или стрелки + Enter", "Keys 1–4 or arrows + Enter") },
                { "upgrade.new", ("Новое", "New") },
                { "upgrade.level", ("Ур. {0} → {1}", "Lv. {0} → {1}") },
                { "cat.attack", ("АТАКА", "ATTACK") },
                { "cat.light", ("СВЕТ", "LIGHT") },
                { "cat.defense", ("ЗАЩИТА", "DEFENSE") },
                { "cat.ability", ("СПОСОБНОСТЬ", "ABILITY") },
                { "rarity.common", ("Обычное", "Common") },
                { "rarity.rare", ("Редкое", "Rare") },
                { "rarity.epic", ("Эпическое", "Epic") },
                { "rarity.legendary", ("Легендарное", "Legendary") },
            };

        /// <summary>
        /// Becomes true on the first EnsureLoaded so PlayerPrefs is read only once per session.
        /// ResetStatics sets it back to false.
        /// </summary>
        private static bool loaded;
        /// <summary>
        /// Cached language that holds the saved value only after EnsureLoaded has run. Until then
        /// it is default(Language), which is why every reader goes through EnsureLoaded first.
        /// </summary>
        private static Language current;

        /// <summary>Вызывается при смене языка.</summary>
        public static event System.Action OnChanged;

        /// <summary>
        /// Read by T, Pick and IsEnglish, so the first lookup of any string is what triggers
        /// loading the saved language.
        /// </summary>
        public static Language Current
        {
            get
            {
                // Loads on first access; after that the call returns at once because loaded is
                // already true.
                EnsureLoaded();
                return current;
            }
        }

        /// <summary>
        /// Shorthand for callers that only need to branch on English, such as choosing number
        /// formats or layouts; it goes through Current and so also triggers the lazy load.
        /// </summary>
        public static bool IsEnglish => Current == Language.English;

        /// <summary>
        /// Changes the language, persists it and raises OnChanged, but only when the requested
        /// language differs from the current one.
        /// </summary>
        public static void Set(Language lang)
        {
            // Loads the saved value before comparing. Without it, a Set before any read would
            // compare against default(Language), and setting that default value would return early
            // without saving even when the stored preference differs.
            EnsureLoaded();
            // Setting the same language again returns with no PlayerPrefs write and no event, so
            // subscribers do not rebuild their text for nothing.
            if (lang == current)
            {
                return;
            }
            current = lang;
            // Stored as a plain int; a later read clamps it to 0..1 before casting back, so only
            // the first two enum values can come out of storage.
            PlayerPrefs.SetInt(PrefKey, (int)lang);
            // Flushes to disk right away instead of relying on Unity to save PlayerPrefs when the
            // application quits.
            PlayerPrefs.Save();
            // Raised after current and the preference are both updated, so handlers that call T or
            // F during the event already get text in the new language. With no subscribers the
            // null-conditional call does nothing.
            OnChanged?.Invoke();
        }

        /// <summary>
        /// Runs at SubsystemRegistration, before the first scene loads in each play session. When
        /// the editor skips domain reload, static fields survive between sessions, so this forces a
        /// fresh read of PlayerPrefs and drops handlers left over from the previous session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Only the flag is cleared; current keeps its old value until the next EnsureLoaded
            // overwrites it from PlayerPrefs.
            loaded = false;
            // Drops every subscriber. Objects from the previous session would otherwise still be
            // invoked on the next language change.
            OnChanged = null;
        }

        /// <summary>
        /// Lazy one-time load of the saved language into current.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (loaded)
            {
                return;
            }
            // The flag is set before the read; the read itself has no failing path, because GetInt
            // falls back to 0 when the key is missing.
            loaded = true;
            // The stored int is clamped into 0..1 before the cast. For example, a stored 5 becomes
            // 1, -3 becomes 0, and a missing key gives the default 0.
            current = (Language)Mathf.Clamp(PlayerPrefs.GetInt(PrefKey, 0), 0, 1);
        }

        /// <summary>
        /// Returns the text for key in the current language. Null or empty keys give an empty
        /// string, and unknown keys return the key itself, so a missing entry shows up on screen as
        /// its raw key instead of throwing. For example, T("menu.play") gives "PLAY" in English and
        /// "ИГРАТЬ" otherwise.
        /// </summary>
        public static string T(string key)
        {
            // The early return keeps null from reaching TryGetValue, which would throw
            // ArgumentNullException for a null key.
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }
            // Any language other than English falls to the ru half, so Russian is the branch used
            // for every non-English value.
            return Table.TryGetValue(key, out (string ru, string en) pair)
                ? (Current == Language.English ? pair.en : pair.ru)
                : key;
        }

        /// <summary>Выбирает вариант текста по языку (для редких одиночных строк вне словаря).</summary>
        public static string Pick(string ru, string en)
        {
            // Returns en only when the language is English and en is non-empty; otherwise it
            // returns ru, even if ru is null or empty. For example, Pick("Да", "") returns "Да" in
            // English too.
            return Current == Language.English && !string.IsNullOrEmpty(en) ? en : ru;
        }

        /// <summary>Локализованный формат: string.Format(T(key), args).</summary>
        public static string F(string key, params object[] args)
        {
            // Looks the key up with T first, then formats, so an unknown key is used as the format
            // string itself. A format with a placeholder index greater than or equal to the number
            // of args throws FormatException. For example, F("upgrade.level", 2, 3) in English
            // gives "Lv. 2 → 3", while F("upgrade.level", 2) throws.
            return string.Format(T(key), args);
        }
    }
}
