/*
 * Stand-in for the outside framework's GTK windows (PritaRel.Graphics): the start splash, the plot
 * windows that draw a Plot's points with Cairo (one colour per channel, log Y when asked), the small
 * widget helpers the front end uses, and a GTK IUserInput showing message dialogs.
 */
using System;
using System.Linq;
using Gtk;
using Action = System.Action;
using PritaRel.Tools;

namespace PritaRel.Graphics
{
    /// <summary>The splash shown while the main window is built.</summary>
    public class StartWindow : Window
    {
        public StartWindow() : base("BelteVia")
        {
            SetDefaultSize(300, 100);
            SetPosition(WindowPosition.Center);
            Add(new Label("BelteVia is starting..."));
            ShowAll();
        }

        /// <summary>GtkSharp re-wraps a native window through this when its managed wrapper was collected.</summary>
        protected StartWindow(IntPtr x_raw) : base(x_raw)
        {
        }
    }

    /// <summary>A window drawing a Plot, with its message below; x_onClose runs when it closes.</summary>
    public class PlotWindow : Window
    {
        const int MARGIN = 50;

        readonly Plot m_plot;
        readonly AmplHistoPlot.Color[] m_colors;
        readonly DrawingArea m_area;
        bool m_closed;

        public PlotWindow(Plot x_plot, IUserInput x_userInput, object x_parent, string x_message, AmplHistoPlot.Color[] x_colors, Action x_onClose, bool x_modal) : base(x_plot.PlotType + " - " + x_plot.FileName)
        {
            m_plot = x_plot;
            m_colors = x_colors;
            m_area = new DrawingArea();
            Modal = x_modal;
            SetDefaultSize(700, 450);
            m_area.Drawn += (o, args) => draw(args.Cr);
            Box l_box = new Box(Orientation.Vertical, 0);
            l_box.PackStart(m_area, true, true, 0);
            Label l_status = new Label(x_message);
            l_status.Xalign = 0;
            l_box.PackStart(l_status, false, false, 2);
            Add(l_box);
            Destroyed += (o, args) =>
            {
                m_closed = true;
                x_onClose?.Invoke();
            };
            ShowAll();
        }

        /// <summary>GtkSharp re-wraps a native window through this when its managed wrapper was collected.</summary>
        protected PlotWindow(IntPtr x_raw) : base(x_raw)
        {
        }

        /// <summary>Redraws from any thread, with the Y scale fitted to the data when asked.</summary>
        public void OnPlot(bool x_autoscale)
        {
            Gtk.Application.Invoke((o, args) =>
            {
                if (m_closed)
                    return;
                if (x_autoscale)
                    m_plot.autoscaleY();
                m_area.QueueDraw();
            });
        }

        double scaleY(double x_y)
        {
            return m_plot.Ylog ? Math.Log10(Math.Max(x_y, m_plot.Ymin > 0 ? m_plot.Ymin : 1)) : x_y;
        }

        void draw(Cairo.Context x_cr)
        {
            int l_w = m_area.AllocatedWidth - MARGIN - 10, l_h = m_area.AllocatedHeight - MARGIN - 10;
            double l_y0 = scaleY(m_plot.Ymin), l_dy = Math.Max(scaleY(m_plot.Ymax) - l_y0, 1e-9), l_dx = Math.Max(m_plot.Xmax - m_plot.Xmin, 1e-9);
            x_cr.SetSourceRGB(1, 1, 1);
            x_cr.Paint();
            x_cr.SetSourceRGB(0, 0, 0);
            x_cr.LineWidth = 1;
            x_cr.MoveTo(MARGIN, 10);
            x_cr.LineTo(MARGIN, 10 + l_h);
            x_cr.LineTo(MARGIN + l_w, 10 + l_h);
            x_cr.Stroke();
            x_cr.MoveTo(2, 20);
            x_cr.ShowText(m_plot.Ymax.ToString("G4"));
            x_cr.MoveTo(2, 10 + l_h);
            x_cr.ShowText(m_plot.Ymin.ToString("G4") + (m_plot.Ylog ? " log" : ""));
            x_cr.MoveTo(MARGIN, 25 + l_h);
            x_cr.ShowText(m_plot.Xmin.ToString("G4"));
            x_cr.MoveTo(MARGIN + l_w - 40, 25 + l_h);
            x_cr.ShowText(m_plot.Xmax.ToString("G4"));
            x_cr.MoveTo(MARGIN + l_w / 2 - 40, 25 + l_h);
            x_cr.ShowText(m_plot.PlotType);
            x_cr.Rectangle(MARGIN, 10, l_w, l_h);
            x_cr.Clip();
            int l_index = 0;
            foreach (int l_channel in m_plot.DrawnChannels(m_plot.NbChannels))
            {
                AmplHistoPlot.Color l_color = m_colors[l_index++ % m_colors.Length];
                x_cr.SetSourceRGB(l_color.R / 255.0, l_color.G / 255.0, l_color.B / 255.0);
                bool l_first = true;
                foreach (var l_point in m_plot.Points(l_channel).Where(p => p.Key >= m_plot.Xmin && p.Key <= m_plot.Xmax))
                {
                    double l_x = MARGIN + (l_point.Key - m_plot.Xmin) / l_dx * l_w;
                    double l_y = 10 + l_h - (scaleY(l_point.Value) - l_y0) / l_dy * l_h;
                    if (l_first)
                        x_cr.MoveTo(l_x, l_y);
                    else
                        x_cr.LineTo(l_x, l_y);
                    l_first = false;
                }
                x_cr.Stroke();
            }
        }
    }

    /// <summary>A PlotWindow for histograms, with the widget helpers of the framework's windows.</summary>
    public class HistogramPlotWindow : PlotWindow
    {
        public HistogramPlotWindow(AmplHistoPlot x_plot, IUserInput x_userInput, object x_parent, string x_message, AmplHistoPlot.Color[] x_colors, Action x_onClose, bool x_modal)
            : base(x_plot, x_userInput, x_parent, x_message, x_colors, x_onClose, x_modal)
        {
        }

        protected HistogramPlotWindow(IntPtr x_raw) : base(x_raw)
        {
        }

        /// <summary>Packs a label and an entry x_width characters wide into x_box.</summary>
        public static Entry AddInputField(Box x_box, string x_label, int x_width)
        {
            Label l_label = new Label(x_label);
            l_label.Xalign = 0;
            x_box.PackStart(l_label, false, false, 2);
            Entry l_entry = new Entry();
            l_entry.WidthChars = x_width;
            x_box.PackStart(l_entry, false, false, 2);
            return l_entry;
        }

        public static CheckButton AddCheckBox(Box x_box, string x_label)
        {
            CheckButton l_check = new CheckButton(x_label);
            x_box.PackStart(l_check, false, false, 2);
            return l_check;
        }

        public static Button AddButton(Box x_box, string x_label)
        {
            Button l_button = new Button(x_label);
            x_box.PackStart(l_button, false, false, 2);
            return l_button;
        }
    }

    /// <summary>Shows each prompt as a modal message dialog on the thread that created it.</summary>
    public class GtkUserInput : IUserInput
    {
        /// <summary>Indexed by UserInputResponse.</summary>
        static readonly ResponseType[] m_responses = { ResponseType.None, ResponseType.Ok, ResponseType.Cancel, ResponseType.Yes, ResponseType.No };
        /// <summary>The buttons of each UserInputChoices.</summary>
        static readonly UserInputResponse[][] m_buttons =
        {
            new[] { UserInputResponse.Ok },
            new[] { UserInputResponse.Ok, UserInputResponse.Cancel },
            new[] { UserInputResponse.Yes, UserInputResponse.No },
            new[] { UserInputResponse.Yes, UserInputResponse.No, UserInputResponse.Cancel }
        };
        static readonly MessageType[] m_types = { MessageType.Info, MessageType.Info, MessageType.Warning, MessageType.Error };

        readonly MainThread m_mainThread = new MainThread();

        public UserInputResponse Show(string x_message, string x_title, UserInputChoices x_choices = UserInputChoices.OkCancel, UserInputResponse x_default = UserInputResponse.Ok, MessageSeverity x_severity = MessageSeverity.Info)
        {
            UserInputResponse l_response = UserInputResponse.None;
            m_mainThread.RunOnMainThread(() =>
            {
                MessageDialog l_dialog = new MessageDialog(null, DialogFlags.Modal, m_types[(int)x_severity], ButtonsType.None, "");
                l_dialog.Title = x_title;
                l_dialog.Text = x_message;
                foreach (UserInputResponse l_button in m_buttons[(int)x_choices])
                    l_dialog.AddButton(l_button.ToString(), m_responses[(int)l_button]);
                l_dialog.DefaultResponse = m_responses[(int)x_default];
                int l_index = Array.IndexOf(m_responses, (ResponseType)l_dialog.Run());
                l_dialog.Destroy();
                l_response = l_index < 0 ? UserInputResponse.None : (UserInputResponse)l_index;
            }, false);
            return l_response;
        }

        public UserInputResponse Show(string x_message, string x_title, MessageSeverity x_severity)
        {
            return Show(x_message, x_title, UserInputChoices.Ok, UserInputResponse.Ok, x_severity);
        }
    }
}
