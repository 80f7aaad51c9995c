/*
 * Shows a small window with a site-name box, a status label and a Start/Stop button, all docked to
 * the top. These controls read and change state only through the shared Agent.agent object.
 * WndProc brings the window to the front when WinApi.WM_SHOWFIRSTINSTANCE arrives.
 */
using System.Windows.Forms;

namespace S1Agent
{
    class AgentForm : Form
    {
        TextBox site = new TextBox();
        Label status = new Label();
        Button toggle = new Button();

        public AgentForm()
        {
            Text = Program.servicename;
            site.Text = Agent.agent.SiteName();
            site.Dock = status.Dock = toggle.Dock = DockStyle.Top;
            // The label and button text are refreshed only when Toggle returns true; otherwise
            // they keep their old text.
            toggle.Click += delegate { if (Agent.agent.Toggle(site.Text)) ShowStatus(); };
            Controls.AddRange(new Control[] { toggle, status, site });
            ShowStatus();
        }

        void ShowStatus()
        {
            status.Text = Agent.agent.StatusText();
            toggle.Text = Agent.agent.AgentActive() ? "Stop" : "Start";
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WinApi.WM_SHOWFIRSTINSTANCE)
                WinApi.ShowToFront(Handle);
            base.WndProc(ref m);
        }
    }
}
