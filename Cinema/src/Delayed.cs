using System;
using System.Windows.Forms;

namespace Cinema {
    /// <summary>
    /// Таймер для отложенного вызова.
    /// </summary>
    public static class Delayed {
        /// <summary>
        /// One shared timer and one stored action: a second Run before the tick replaces the
        /// pending action and restarts the delay.
        /// </summary>
        static Timer timer;
        /// <summary>
        /// Вызываемый метод.
        /// </summary>
        static Action Action;
        static Delayed() {
            timer = new Timer();
            timer.Tick += new EventHandler(TickHandler);
        }
        /// <summary>
        /// Запустить таймер.
        /// </summary>
        /// <param name="action">Вызываемый метод</param>
        /// <param name="delay">Задержка в мс</param>
        public static void Run(Action action, int delay) {
            Action = action;
            // The delay must be positive; the Windows Forms timer rejects zero or negative
            // intervals.
            timer.Interval = delay;
            timer.Start();
        }
        /// <summary>
        /// Обработчик события срабатывания таймера.
        /// </summary>
        static void TickHandler(object sender, EventArgs e) {
            // Stopping first makes the call one-shot, so the action runs once per Run.
            timer.Stop();
            Action.Invoke();
        }
    }
}
