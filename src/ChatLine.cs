namespace IxlaNix
{
    /// <summary>Строка «окна сводки»: тон + текст.</summary>
    class ChatLine
    {
        /// <summary>
        /// Only 0 is named here; PingMonitor always emits 0.
        /// </summary>
        public int Src;      // 0 — сводка
        public int Tone;     // 0 норма, 1 акцент/успех, 2 предупреждение/ошибка
        public string Text;
        /// <summary>
        /// Round-trip time in milliseconds, -1 when the line carries no measurement.
        /// </summary>
        public int Ms = -1;
    }
}
