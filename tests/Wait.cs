namespace App_EngineSteer.Tests
{
    /// <summary>
    /// Polls a condition until it holds or the time-out passes.
    /// </summary>
    internal static class Wait
    {
        public static async Task<bool> Until(Func<bool> condition, int seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until) return false;
                await Task.Delay(10);
            }
            return true;
        }
    }
}
