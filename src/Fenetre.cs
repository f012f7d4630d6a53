/*
 * Builds a single-window WPF installer wizard of six steps, where Afficher sets the step index and
 * calls one page builder, and each builder refills the right-hand grid through Page. The
 * constructor reads the version and the required size in bytes from an embedded resource, extracts
 * the fonts to a private temp folder, and builds the shell of a title bar, a step rail and a
 * content area. Choices made on one page are held in shared fields and read by later pages:
 * dossier, pourTous, licenceAcceptee and the shortcut flags. The install step copies an embedded
 * setup executable to the temp folder on a background worker, starts it with silent arguments,
 * then polls it every 500 ms and estimates progress from the growing size of the target folder.
 * Closing is cancelled before the last step, a confirmation overlay is shown instead, and the temp
 * folder is deleted once the window is closed; CaptureEtTest replays the pages on a timer and
 * saves screenshots.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace SolveTro
{
    /// <summary>
    /// Installateur de SolveTro. Assistant en une seule fenêtre : contrat de
    /// licence, emplacement, copie, raccourcis.
    /// </summary>
    public class Fenetre : Window
    {
        /// <summary>
        /// Used as the last folder name of both default install paths, as the name of the
        /// executable checked after setup and launched at the end, and as the name of the shortcut
        /// files that Raccourcis may delete.
        /// </summary>
        const string NOM = "SolveTro";
        // Contrat de licence : version du texte affiché dans l'installateur.
        const string VERSION_CONTRAT = "1.0 - Projet";
        /// <summary>
        /// The index of each entry is the value of etape that Afficher maps to a page builder, from
        /// 0 to 5. The array length supplies the "out of 6" in each page header and the number of
        /// rows in the rail.
        /// </summary>
        static readonly string[] ETAPES = { "Bienvenue", "Contrat de licence", "Emplacement",
                                            "Options", "Installation", "Terminé" };

        /// <summary>
        /// Both families are built from font files extracted into tmp, so they depend on that
        /// folder while the window is open.
        /// </summary>
        readonly FontFamily police;
        readonly FontFamily mono;
        /// <summary>
        /// Page empties this grid and rebuilds its two rows on every page change, so nothing on it
        /// survives a step change.
        /// </summary>
        readonly Grid contenu = new Grid();               // LA DROITE : la page courante
        readonly StackPanel listeEtapes = new StackPanel(); // RAIL GAUCHE : les étapes de l'assistant
        readonly Grid racine = new Grid();                // LA COQUILLE de la fenêtre
        /// <summary>
        /// Holds the overlay while it is shown and is null otherwise. DemanderQuitter checks it so
        /// that a second overlay is never stacked on the first.
        /// </summary>
        Border voile;                               // LA MODALE de confirmation de fermeture
        /// <summary>
        /// Assigned only by Afficher, before the page is built, so MajEtapes and the "step n"
        /// header read the new value. The Closing handler compares it with 5.
        /// </summary>
        int etape;
        /// <summary>
        /// True from the start of Lancer until Suivre succeeds or Echec runs. While it is true,
        /// DemanderQuitter returns at once, so a close attempt during setup is cancelled without
        /// any overlay.
        /// </summary>
        bool enCopie;
        /// <summary>
        /// Set by PageTermine or by the overlay's quit button. Once true, the Closing handler lets
        /// the window close, and MajEtapes draws every step as done.
        /// </summary>
        bool termine;
        readonly string version;
        /// <summary>
        /// Byte count read from the second line of infos.txt. It is compared with free space, drawn
        /// in the disk gauge, and used as the denominator of the progress estimate.
        /// </summary>
        readonly long tailleRequise;
        /// <summary>
        /// Target folder of the install. It starts as the per-user default, then follows the text
        /// box, the browse dialog and the scope radio buttons, and is passed to setup after /D=.
        /// </summary>
        string dossier;
        /// <summary>
        /// False means a per-user install. This choice selects the setup scope switch, the default
        /// folder returned by DossierPar, and whether shortcuts are looked for in the common or the
        /// user folders.
        /// </summary>
        bool pourTous = false;
        bool caseBureau = true;
        bool caseDemarrer = true;
        bool caseLancer = true;
        /// <summary>
        /// Kept across page changes, so returning to the licence page restores both the tick and
        /// the enabled state of its Next button.
        /// </summary>
        bool licenceAcceptee;
        /// <summary>
        /// A unique folder under the system temp path that receives the fonts and setup.exe.
        /// Nettoyer deletes it after the window has closed.
        /// </summary>
        readonly string tmp;

        // Page Installation
        Border barreRemplie;
        TextBlock textePct;
        TextBlock texteEtat;
        /// <summary>
        /// One line per install phase, filled by PageInstallation and restyled by Sous, which reads
        /// each line's text after its three-character prefix.
        /// </summary>
        readonly TextBlock[] sousEtapes = new TextBlock[3];
        Process processus;
        DispatcherTimer minuterie;
        /// <summary>
        /// The highest progress shown so far, from 0 to 100. Progres never lowers it, and only
        /// Echec's return action resets it to 0.
        /// </summary>
        double pct;

        // Page Emplacement
        TextBlock texteDispo;
        Border jaugeUtil;   // espace déjà utilisé sur le disque
        Border jaugeProg;   // part réservée à la copie
        /// <summary>
        /// Created by PageEmplacement. The radio handlers in Choix compare its text with the
        /// default path and replace it, which in turn updates dossier through TextChanged.
        /// </summary>
        TextBox champ;

        public Fenetre()
        {
            // The first line of infos.txt is the version text and the second the size in bytes. A
            // missing resource, a missing line or a non-numeric size throws here, before any
            // window is shown.
            using (StreamReader infos = new StreamReader(Res("infos.txt")))
            {
                version = infos.ReadLine().Trim();
                tailleRequise = long.Parse(infos.ReadLine().Trim());
            }
            // The "N" format writes the GUID as 32 hex digits without hyphens, so every run of the
            // installer gets its own folder.
            tmp = Path.Combine(Path.GetTempPath(), "klab-installation-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            string[] polices = { "sora-400.ttf", "sora-600.ttf", "sora-700.ttf", "mono-400.ttf" };
            // The fonts are written to disk because a FontFamily with a base URI resolves
            // "./#Family" against font files found in that folder.
            foreach (string p in polices)
                using (Stream s = Res(p)) using (FileStream f = File.Create(Path.Combine(tmp, p))) s.CopyTo(f);
            // Backslashes become slashes and a trailing slash is added so that the URI names the
            // folder itself. Without that slash, "./" would resolve to its parent folder.
            Uri dossierPol = new Uri(tmp.Replace('\\', '/') + "/", UriKind.Absolute);
            // The name after the comma is a fallback family that WPF uses when the first family
            // cannot be found in the folder.
            police = new FontFamily(dossierPol, "./#Sora, Segoe UI");
            mono = new FontFamily(dossierPol, "./#JetBrains Mono, Consolas");
            // Starts at the per-user default, matching pourTous being false at this point.
            dossier = DossierPar(false);

            Title = "Installation de SolveTro";
            Width = 880;
            Height = 620;
            // With no system chrome, BarreTitre has to provide dragging, minimizing and closing
            // itself.
            WindowStyle = WindowStyle.None;             // barre de titre personnalisée
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Coul.Fond;
            FontFamily = police;
            FontSize = 14;
            Foreground = Coul.Encre;
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            Icon = Image("icone.png");
            // Row 0 is the 36-pixel title bar. Row 1 holds the body, split into a 236-pixel rail
            // and the content grid.
            Grid coque = new Grid();
            coque.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });
            coque.RowDefinitions.Add(new RowDefinition());
            UIElement barre = BarreTitre();
            Grid.SetRow(barre, 0);
            coque.Children.Add(barre);
            Grid corps = new Grid();
            Grid.SetRow(corps, 1);
            coque.Children.Add(corps);
            corps.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(236) });
            corps.ColumnDefinitions.Add(new ColumnDefinition());
            UIElement rail = Rail();
            Grid.SetColumn(rail, 0);
            corps.Children.Add(rail);
            Grid.SetColumn(contenu, 1);
            corps.Children.Add(contenu);
            // racine holds the whole shell, so the quit overlay added later as its second child
            // covers everything, the title bar included.
            racine.Children.Add(coque);
            Content = new Border { BorderBrush = Coul.LigneForte, BorderThickness = new Thickness(1), Child = racine };
            // Builds the welcome page and the rail rows, once the shell exists.
            Afficher(0);

            // Both the title bar's close button and any other Close call pass through this
            // handler. Closing goes ahead once termine is set or the final step has been reached.
            Closing += delegate(object s, CancelEventArgs e)
            {
                // LA CROIX ROUGE DE LA COQUILLE : si quelqu'un essaie de fermer l'assistant
                // en cours de route, on annule la fermeture et on affiche LA MODALE.
                if (!termine && etape < 5) { e.Cancel = true; DemanderQuitter(); }
            };
            // Runs only for a close that was not cancelled, so the extracted fonts and setup.exe
            // are removed only when the window really goes away.
            Closed += delegate(object s, EventArgs e) { Nettoyer(); };
        }

        void Nettoyer()
        {
            // Any exception is swallowed, so a folder that cannot be deleted is left behind
            // without notice.
            try { Directory.Delete(tmp, true); } catch { }
        }

        static Stream Res(string n)
        {
            // The name is taken as the exact manifest resource name. GetManifestResourceStream
            // returns null when no resource has that name.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(n);
        }

        /// <summary>
        /// true gives Program Files\SolveTro. false gives %LOCALAPPDATA%\Programs\Zentezo
        /// LAB, which needs no administrator rights.
        /// </summary>
        static string DossierPar(bool tous)
        {
            // Choix calls this for both the previous and the new scope and compares the results
            // with the text box, so each branch must give the same path on every call.
            return tous
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), NOM)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", NOM);
        }

        /// <summary>
        /// CacheOption OnLoad reads the whole stream during EndInit, so the image no longer needs
        /// it afterwards. Freeze makes the image read-only and usable from any thread.
        /// </summary>
        static BitmapImage Image(string res)
        {
            BitmapImage img = new BitmapImage();
            img.BeginInit();
            img.StreamSource = Res(res);
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();
            return img;
        }

        // ---------------------------------------------------------------- atomes

        TextBlock T(string t, double taille = 14, Brush c = null, FontWeight? g = null)
        {
            // A null brush falls back to Encre and a null weight to Normal. Line height is 1.5
            // times the font size, so 14 gives 21 and 12.5 gives 18.75.
            return new TextBlock
            {
                Text = t,
                FontSize = taille,
                Foreground = c ?? Coul.Encre,
                FontWeight = g ?? FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = taille * 1.5,
            };
        }

        /// <summary>
        /// When actif is set, the border uses the vivid accent and grows from 1 to 1.5 thick. Choix
        /// passes the radio button's checked state at the moment the card is built.
        /// </summary>
        Border Module(UIElement enfant, bool actif = false)
        {
            // RAYON 12, NETTE BORDURE ; Jamais d'ombre. LE CADRE VERT signale aussi la CARTE SÉLECTIONNÉE.
            return new Border
            {
                Background = Coul.Panneau,
                BorderBrush = actif ? Coul.AccentVif : Coul.Ligne,
                BorderThickness = new Thickness(actif ? 1.5 : 1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 12, 14, 12),
                Child = enfant,
            };
        }

        /// <summary>
        /// Primary buttons use an accent fill with panel-coloured text; secondary ones use a panel
        /// fill with a stronger outline. Every button gets its own template from GabaritBouton.
        /// </summary>
        Button Bouton(string texte, bool primaire, Action clic)
        {
            Button b = new Button
            {
                Content = texte,
                Padding = new Thickness(22, 10, 22, 10),
                MinHeight = 40,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Cursor = Cursors.Hand,
                Foreground = primaire ? Coul.Panneau : Coul.Encre,
                Background = primaire ? Coul.Accent : Coul.Panneau,
                BorderBrush = primaire ? Coul.Accent : Coul.LigneForte,
                Template = GabaritBouton(),
            };
            // The wrapper drops the sender and event arguments, so callers pass a plain Action.
            b.Click += delegate { clic(); };
            return b;
        }

        /// <summary>
        /// Starts from a secondary button and clears its fill and outline. The hover and focus
        /// triggers still paint the accent outline, because they set the inner border directly.
        /// </summary>
        Button BoutonDiscret(string texte, Action clic)
        {
            Button b = Bouton(texte, false, clic);
            b.BorderBrush = Brushes.Transparent;
            b.Background = Brushes.Transparent;
            b.Foreground = Coul.Pale;
            return b;
        }

        static ControlTemplate GabaritBouton()
        {
            // A new template is built on each call. Its border is named "b" so that the triggers
            // can target it by name.
            ControlTemplate t = new ControlTemplate(typeof(Button));
            FrameworkElementFactory bord = new FrameworkElementFactory(typeof(Border));
            bord.Name = "b";
            bord.SetValue(Border.CornerRadiusProperty, new CornerRadius(20));
            bord.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));
            // Background and BorderBrush are bound to the button, so colours set on a button, such
            // as those in BoutonDiscret, reach the drawn border.
            bord.SetBinding(Border.BackgroundProperty,
                new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            bord.SetBinding(Border.BorderBrushProperty,
                new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
            FrameworkElementFactory contenu = new FrameworkElementFactory(typeof(ContentPresenter));
            contenu.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contenu.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The button's Padding becomes the presenter's margin, since this template has no
            // other element to carry it.
            contenu.SetBinding(FrameworkElement.MarginProperty,
                new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
            bord.AppendChild(contenu);
            t.VisualTree = bord;
            // Hover and keyboard focus both switch the outline to the vivid accent. Disabled
            // buttons drop to 0.45 opacity, which is how the licence page's greyed-out Next button
            // looks.
            Trigger survol = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            survol.Setters.Add(new Setter(Border.BorderBrushProperty, Coul.AccentVif, "b"));
            t.Triggers.Add(survol);
            Trigger focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
            focus.Setters.Add(new Setter(Border.BorderBrushProperty, Coul.AccentVif, "b"));
            t.Triggers.Add(focus);
            Trigger off = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            off.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45, "b"));
            t.Triggers.Add(off);
            return t;
        }

        UIElement Case(string texte, string detail, bool valeur, Action<bool> change)
        {
            // IsChecked is set in the initializer, before the handlers are attached, so building
            // the box never calls change. Later ticks call it with true and untick calls with
            // false.
            CheckBox c = new CheckBox
            {
                IsChecked = valeur,
                VerticalContentAlignment = VerticalAlignment.Top,
                Cursor = Cursors.Hand,
            };
            StackPanel p = new StackPanel();
            p.Children.Add(T(texte));
            // Without a detail text, the box shows a single line.
            if (detail != null)
                p.Children.Add(T(detail, 12, Coul.Pale));
            c.Content = p;
            c.Margin = new Thickness(0, 0, 0, 12);
            c.Checked += delegate { change(true); };
            c.Unchecked += delegate { change(false); };
            return c;
        }

        // ---------------------------------------------------- pictogramme Lucide

        System.Windows.Shapes.Path Icone(string d, Brush c, double t)
        {
            // The path data is parsed on every call, and a malformed string makes Geometry.Parse
            // throw. With Stretch None the 24-unit coordinates are kept, and LayoutTransform
            // scales the box: for t = 30 the factor is 1.25 and the icon takes 30 by 30 in layout.
            return new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(d),
                Stroke = c,
                StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 24,
                Height = 24,
                Stretch = Stretch.None,   // CHEMIN CODÉ SUR 24 : GARDER LES COORDONNÉES, MISE À L'ÉCHELLE PAR TRANSFORM
                LayoutTransform = new ScaleTransform(t / 24, t / 24),
            };
        }

        // -------------------------------------------------------- la COQUILLE (fenêtre)

        UIElement BarreTitre()
        {
            // The panel brush also makes the whole bar hit-testable, so a press on any empty area
            // reaches the drag handler.
            Grid barre = new Grid { Background = Coul.Panneau };
            barre.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                // DragMove is called only while the left button is down, because WPF throws if it
                // is called otherwise.
                if (e.ButtonState == MouseButtonState.Pressed) DragMove();
            };
            StackPanel marque = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            marque.Children.Add(new System.Windows.Controls.Image
            {
                Source = Image("icone.png"),
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 8, 0),
            });
            marque.Children.Add(T("Installation de SolveTro", 12.5, Coul.Pale));
            barre.Children.Add(marque);

            StackPanel boutons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            // The glyph codes are drawn with the font set in BoutonFenetre. Close goes through the
            // Closing handler, so before the last step it opens the quit overlay.
            boutons.Children.Add(BoutonFenetre("\uE921", Coul.Survol, delegate { WindowState = WindowState.Minimized; }, "Réduire"));
            boutons.Children.Add(BoutonFenetre("\uE8BB", Coul.Rouge, delegate { Close(); }, "Fermer"));
            barre.Children.Add(boutons);
            // The bottom rule is added last so it draws over the bar. Turning off hit testing
            // keeps it from intercepting drags or clicks on the buttons.
            barre.Children.Add(new Border
            {
                BorderBrush = Coul.Ligne,
                BorderThickness = new Thickness(0, 0, 0, 1),
                IsHitTestVisible = false,
            });
            return barre;
        }

        Button BoutonFenetre(string glyphe, Brush survol, Action a, string nom)
        {
            // Each caption button has its own template, in which hovering fills border "b" with
            // the given brush.
            ControlTemplate t = new ControlTemplate(typeof(Button));
            FrameworkElementFactory bord = new FrameworkElementFactory(typeof(Border));
            bord.Name = "b";
            bord.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            FrameworkElementFactory contenu = new FrameworkElementFactory(typeof(ContentPresenter));
            contenu.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contenu.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bord.AppendChild(contenu);
            t.VisualTree = bord;
            Trigger s = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            s.Setters.Add(new Setter(Border.BackgroundProperty, survol, "b"));
            t.Triggers.Add(s);
            // Focusable false keeps keyboard focus on the page, so Enter still reaches the page's
            // default button. The automation name gives screen readers a label, since the visible
            // content is only a glyph.
            Button b = new Button
            {
                Width = 46,
                Template = t,
                Content = new TextBlock
                {
                    Text = glyphe,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 10,
                    Foreground = Coul.Pale,
                },
                ToolTip = nom,
                Focusable = false,
            };
            AutomationProperties.SetName(b, nom);
            b.Click += delegate { a(); };
            return b;
        }

        /// <summary>
        /// LE RAIL GAUCHE : le logo, puis les étapes ; L'ÉTAPE COURANTE PREND LE VERT
        /// ET UN PLEIN PLUS FORT. Rien ici ne fait plus de 13 de haut, les tailles modérées sont calmes et lisibles. Pas de dégradé de fond : un aplat dans la palette.
        /// </summary>
        UIElement Rail()
        {
            // The right-hand rule separates the rail from the content column.
            Border fond = new Border
            {
                Background = Coul.Panneau,
                BorderBrush = Coul.Ligne,
                BorderThickness = new Thickness(0, 0, 1, 0),
                Padding = new Thickness(20, 24, 20, 18),
            };
            // With LastChildFill off, the footer docks to the bottom instead of stretching over
            // the remaining height.
            DockPanel colonne = new DockPanel { LastChildFill = false };

            StackPanel tete = new StackPanel();
            DockPanel.SetDock(tete, Dock.Top);
            tete.Children.Add(new System.Windows.Controls.Image
            {
                Source = Image("logo.png"),
                Width = 192,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 12),
            });
            tete.Children.Add(new TextBlock { Text = "Laboratoire scientifique virtuel", FontSize = 12, Foreground = Coul.Pale });
            tete.Children.Add(new TextBlock
            {
                Text = "Chimie · Physique · SVT",
                FontSize = 12,
                Foreground = Coul.Pale,
                Margin = new Thickness(0, 0, 0, 20),
            });
            // This panel is placed once here and is emptied and refilled by MajEtapes on every
            // page.
            tete.Children.Add(listeEtapes);
            colonne.Children.Add(tete);

            StackPanel pied = new StackPanel();
            DockPanel.SetDock(pied, Dock.Bottom);
            pied.Children.Add(new TextBlock { Text = "Studio Exemple", FontFamily = mono, FontSize = 11, Foreground = Coul.Pale });
            // Shows the version read from the first line of infos.txt.
            pied.Children.Add(new TextBlock { Text = "Version " + version, FontFamily = mono, FontSize = 11, Foreground = Coul.Pale });
            colonne.Children.Add(pied);

            fond.Child = colonne;
            return fond;
        }

        void MajEtapes()
        {
            // Every row is rebuilt from etape and termine, so nothing from the previous state is
            // kept.
            listeEtapes.Children.Clear();
            for (int i = 0; i < ETAPES.Length; i++)
            {
                // For example, with etape 2, rows 0 and 1 show a tick, row 2 is highlighted as
                // current, and rows 3 to 5 show their numbers in pale text. Once termine is set,
                // all six rows show a tick and none is current.
                bool fini = i < etape || termine;
                bool courante = i == etape && !termine;
                Border pastille = new Border
                {
                    Width = 22,
                    Height = 22,
                    CornerRadius = new CornerRadius(11),
                    BorderThickness = new Thickness(1.5),
                    BorderBrush = fini || courante ? Coul.Accent : Coul.LigneForte,
                    Background = fini ? Coul.Accent : Coul.Panneau,
                    Margin = new Thickness(0, 0, 10, 0),
                    Child = new TextBlock
                    {
                        Text = fini ? "✓" : (i + 1).ToString(),
                        FontFamily = mono,
                        FontSize = 11,
                        Foreground = fini ? Coul.Panneau : courante ? Coul.Accent : Coul.Pale,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                };
                StackPanel ligne = new StackPanel { Orientation = Orientation.Horizontal };
                ligne.Children.Add(pastille);
                ligne.Children.Add(new TextBlock
                {
                    Text = ETAPES[i],
                    FontSize = 13,
                    FontWeight = courante ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = courante ? Coul.Accent : fini ? Coul.Encre : Coul.Pale,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                // Only the current row gets the soft accent background; the others stay
                // transparent.
                listeEtapes.Children.Add(new Border
                {
                    Padding = new Thickness(8, 7, 8, 7),
                    CornerRadius = new CornerRadius(8),
                    Background = courante ? Coul.AccentDoux : Brushes.Transparent,
                    Margin = new Thickness(0, 0, 0, 2),
                    Child = ligne,
                });
            }
        }

        /// <summary>
        /// UNE PAGE = une COLONNE pour la INFO et le TITRE, le CONTENU, puis une BARRE
        /// D'ACTIONS en bas ; nul contenu ne tronque les boutons.
        /// </summary>
        void Page(string titre, UIElement corps, params UIElement[] boutons)
        {
            // The rail is refreshed first from the etape that Afficher has just set. Erreur also
            // calls Page without changing etape, so an error page keeps the number of the step
            // where it occurred: a space error reads "ÉTAPE 3 SUR 6", and a setup failure reads
            // "ÉTAPE 5 SUR 6".
            MajEtapes();
            contenu.Children.Clear();
            // The star row holds the scrollable content and the auto row holds the action bar at
            // its natural height, so long content scrolls instead of pushing the buttons off.
            contenu.RowDefinitions.Clear();
            contenu.RowDefinitions.Add(new RowDefinition());
            contenu.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            StackPanel haut = new StackPanel { Margin = new Thickness(30, 24, 30, 16) };
            haut.Children.Add(new TextBlock
            {
                Text = "ÉTAPE " + (etape + 1) + " SUR " + ETAPES.Length,
                FontFamily = mono,
                FontSize = 11,
                Foreground = Coul.Pale,
                Margin = new Thickness(0, 0, 0, 12),
            });
            haut.Children.Add(new TextBlock
            {
                Text = titre,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12),
            });
            haut.Children.Add(corps);
            // The scroll viewer takes row 0 by default, since no row is set on it.
            contenu.Children.Add(new ScrollViewer
            {
                Content = haut,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            });

            Border barre = new Border
            {
                Background = Coul.Panneau,
                BorderBrush = Coul.Ligne,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(24, 14, 24, 14),
            };
            StackPanel rangee = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            // Every button gets a 10-pixel left gap. The cast requires each element to be a
            // FrameworkElement.
            foreach (UIElement b in boutons)
            {
                ((FrameworkElement)b).Margin = new Thickness(10, 0, 0, 0);
                rangee.Children.Add(b);
            }
            barre.Child = rangee;
            Grid.SetRow(barre, 1);
            contenu.Children.Add(barre);
        }

        void Afficher(int n)
        {
            // etape is assigned before the page is built. Any value other than 0 to 4 leads to the
            // final page.
            etape = n;
            if (n == 0) PageBienvenue();
            else if (n == 1) PageLicence();
            else if (n == 2) PageEmplacement();
            else if (n == 3) PageOptions();
            else if (n == 4) PageInstallation();
            else PageTermine();
        }

        // -------------------------------------------------------------- Bienvenue

        void PageBienvenue()
        {
            StackPanel p = new StackPanel();
            p.Children.Add(Bloc(T("SolveTro est un laboratoire scientifique virtuel pour les collèges et les lycées. Les élèves y réalisent des expériences, de la 6e à la Terminale : ils manipulent, mesurent et concluent. Les résultats sont calculés par des modèles scientifiques, jamais préenregistrés.",
                14, Coul.Doux)));

            // Fills the three equal columns with one card per subject.
            UniformGrid3 disc = new UniformGrid3();
            disc.Ajouter(Labo("M9 3h6M10 3v6L4 19a1.5 1.5 0 0 0 1.3 2h13.4A1.5 1.5 0 0 0 20 19l-6-10V3M7 15h10", Coul.Chimie, "Chimie", "titrages, réactions"));
            disc.Ajouter(Labo("M13 2 4 14h7l-1 8 9-12h-7l1-8z", Coul.Physique, "Physique", "circuits, optique"));
            disc.Ajouter(Labo("M5 19c0-8 6-14 15-14 0 9-6 15-14 15M5 19l7-7", Coul.Svt, "Biologie / SVT", "microscope, vivant"));
            // Bloc adds the 12-pixel bottom spacing below the card row.
            p.Children.Add(Bloc(disc.Grille));

            string[] mesures = {
                "Fonctionne sans connexion Internet, une fois installé.",
                "Conçu pour les ordinateurs des établissements : 8 Go de mémoire, sans carte graphique dédiée.",
                "Un seul logiciel pour les élèves et les professeurs : le profil se choisit à la connexion, avec l'identifiant Zentezo.",
            };
            foreach (string m in mesures)
            {
                DockPanel ligne = new DockPanel { Margin = new Thickness(0, 0, 0, 7) };
                TextBlock coche = T("✓", 13, Coul.Accent, FontWeights.Bold);
                coche.Margin = new Thickness(0, 0, 9, 0);
                DockPanel.SetDock(coche, Dock.Left);
                ligne.Children.Add(coche);
                ligne.Children.Add(T(m, 13));
                p.Children.Add(ligne);
            }
            TextBlock avis = T("Fermez les autres applications avant de continuer. Cliquez sur « Suivant » pour commencer.", 12, Coul.Pale);
            avis.Margin = new Thickness(0, 6, 0, 0);
            p.Children.Add(avis);

            // IsDefault lets Enter trigger this button.
            Button suivant = Bouton("Suivant", true, delegate { Afficher(1); });
            suivant.IsDefault = true;
            Page("Bienvenue dans l'installation de " + NOM, p,
                BoutonDiscret("Annuler", delegate { DemanderQuitter(); }), suivant);
        }

        UIElement Bloc(UIElement e)
        {
            ((FrameworkElement)e).Margin = new Thickness(0, 0, 0, 12);
            return e;
        }

        UIElement Labo(string d, Brush coul, string nom, string detail)
        {
            StackPanel l = new StackPanel { Orientation = Orientation.Horizontal };
            // At 30, the icon is drawn at 1.25 times its 24-unit coordinates.
            System.Windows.Shapes.Path ic = Icone(d, coul, 30);
            ic.Margin = new Thickness(0, 0, 10, 0);
            ic.VerticalAlignment = VerticalAlignment.Center;
            l.Children.Add(ic);
            StackPanel txt = new StackPanel();
            txt.Children.Add(T(nom, 13.5, Coul.Encre, FontWeights.Bold));
            txt.Children.Add(T(detail, 12, Coul.Pale));
            l.Children.Add(txt);
            return Module(l);
        }

        /// <summary>Trois colonnes égales, remplies dans l'ordre.</summary>
        class UniformGrid3
        {
            /// <summary>
            /// Index of the next free column, incremented on each call to Ajouter.
            /// </summary>
            int n;
            public readonly Grid Grille = new Grid();

            public UniformGrid3()
            {
                for (int i = 0; i < 3; i++)
                    Grille.ColumnDefinitions.Add(new ColumnDefinition());
            }

            public void Ajouter(UIElement e)
            {
                ((FrameworkElement)e).Margin = new Thickness(n == 0 ? 0 : 5, 0, n == 2 ? 0 : 5, 0);
                Grid.SetColumn(e, n++);
                Grille.Children.Add(e);
            }
        }

        // ----------------------------------------------------------------- Licence

        /// <summary>
        /// Deuxième page : le contrat présenté pour acceptation.
        /// </summary>
        void PageLicence()
        {
            StackPanel p = new StackPanel();
            p.Children.Add(Bloc(T("Lisez le contrat de licence d'utilisation. Vous devez l'accepter pour installer SolveTro.",
                14, Coul.Doux)));

            StackPanel text = new StackPanel();
            // The licence text is read as UTF-8, one line at a time, and each line becomes its own
            // text block.
            using (StreamReader flux = new StreamReader(Res("contrat-licence.txt"), Encoding.UTF8))
            {
                string ligne;
                bool debut = true;
                while ((ligne = flux.ReadLine()) != null)
                {
                    // Titres du contrat (première ligne, « Article… ») et mise en forme très
                    // légère : une puce pour les lignes « * » ; rien de plus, le texte reste.
                    bool titre = debut || ligne.StartsWith("Article ");
                    bool puce = ligne.StartsWith("* ");
                    TextBlock tb = T(puce ? "•  " + ligne.Substring(2) : ligne,
                        titre ? 13 : 12.5,
                        titre ? Coul.Encre : Coul.Doux,
                        titre ? FontWeights.Bold : FontWeights.Normal);
                    // Bullet lines are indented by 10 and every "Article" heading except the first
                    // line gets 12 of space above it. For example, "* x" becomes "•  x" indented
                    // by 10, while "Article 2" is drawn bold at 13 with 12 of space above.
                    tb.Margin = new Thickness(puce ? 10 : 0, titre && !debut ? 12 : 0, 0, 4);
                    text.Children.Add(tb);
                    debut = false;
                }
            }

            // Le texte du contrat, dans une zone défilante et LIMITÉE EN HAUTEUR ;
            // les boutons en bas restent visibles tout du long.
            Border module = new Border
            {
                Background = Coul.Panneau,
                BorderBrush = Coul.Ligne,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 12, 6, 12),
                Height = 270,
                Margin = new Thickness(0, 0, 0, 12),
                Child = new ScrollViewer
                {
                    Content = new Border { Padding = new Thickness(0, 0, 8, 0), Child = text },
                    VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
                    Focusable = true,
                },
            };
            // L'acceptation, dessous
            p.Children.Add(module);

            // LE BOUTON SE DÉBLOQUE AU CLIC sur la case, jamais au défilement.
            Button suivant = Bouton("Suivant", true, delegate { Afficher(2); });
            // Enter presses this button only when it is enabled, so it cannot skip the acceptance
            // either.
            suivant.IsDefault = true;
            // Starts from the stored choice, so going back and forth between pages keeps the
            // button in step with the box.
            suivant.IsEnabled = licenceAcceptee;
            p.Children.Add(Case("J'ai lu et j'accepte les termes du contrat de licence.", null,
                licenceAcceptee, delegate(bool v)
                {
                    // The handler updates both the stored choice and the button, so unticking the
                    // box disables Next again.
                    licenceAcceptee = v;
                    suivant.IsEnabled = v;
                }));

            Page("Contrat de licence", p,
                BoutonDiscret("Annuler", delegate { DemanderQuitter(); }),
                Bouton("Retour", false, delegate { Afficher(0); }),
                suivant);
        }

        void NoterAcceptation()
        {
            // On conserve la preuve d'acceptation.
            try
            {
                // The record is written under the per-user local application data folder, whatever
                // the install scope and target folder.
                string dossierDonnees = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), NOM);
                Directory.CreateDirectory(dossierDonnees);
                // The file holds the contract version, the local time with its UTC offset, and the
                // installer version. It is overwritten on every successful install.
                File.WriteAllText(Path.Combine(dossierDonnees, "acceptation-licence.txt"),
                    "Contrat : " + VERSION_CONTRAT + "\r\n"
                    + "Date : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + "\r\n"
                    + "Mécanisme : case cochée dans l'installateur, version " + version + "\r\n");
            }
            catch { }
        }

        // ------------------------------------------------------------ Emplacement

        void PageEmplacement()
        {
            StackPanel p = new StackPanel();
            p.Children.Add(Bloc(T("Le dossier proposé convient à la plupart des ordinateurs. Changez-le seulement si votre établissement utilise un autre disque pour les logiciels.",
                14, Coul.Doux)));

            p.Children.Add(T("Dossier d'installation", 12.5, Coul.Pale, FontWeights.SemiBold));
            DockPanel lig = new DockPanel { Margin = new Thickness(0, 4, 0, 12) };
            // The dialog opens on the current dossier, and cancelling it leaves everything
            // unchanged.
            Button parcourir = Bouton("Parcourir…", false, delegate
            {
                Forms.FolderBrowserDialog d = new Forms.FolderBrowserDialog
                {
                    Description = "Dossier d'installation de " + NOM,
                    SelectedPath = dossier,
                };
                using (d)
                {
                    if (d.ShowDialog() == Forms.DialogResult.OK)
                    {
                        string c = d.SelectedPath;
                        // The product folder name is appended unless the chosen path already ends
                        // with it. Example: D:\Logiciels becomes D:\Logiciels\SolveTro.
                        if (!c.EndsWith(NOM)) c = Path.Combine(c, NOM);
                        dossier = c;
                        // Setting the text also fires TextChanged, which stores the trimmed path
                        // in dossier and calls MajEspace a second time.
                        champ.Text = c;
                        MajEspace();
                    }
                }
            });
            parcourir.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(parcourir, Dock.Right);
            lig.Children.Add(parcourir);
            champ = new TextBox
            {
                Text = dossier,
                FontFamily = mono,
                FontSize = 13,
                Padding = new Thickness(10, 9, 10, 9),
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderBrush = Coul.LigneForte,
            };
            // Each keystroke stores the trimmed text and queries the drive again, so the
            // free-space line follows typing.
            champ.TextChanged += delegate { dossier = champ.Text.Trim(); MajEspace(); };
            lig.Children.Add(champ);
            p.Children.Add(lig);

            // L'espace sur le disque CHOISI, et le besoin de l'installation.
            StackPanel esp = new StackPanel();
            DockPanel rangee = new DockPanel();
            rangee.Children.Add(T("Espace nécessaire", 12.5, Coul.Doux));
            TextBlock besoin = T(Taille(tailleRequise), 12.5, Coul.Encre, FontWeights.SemiBold);
            besoin.HorizontalAlignment = HorizontalAlignment.Right;
            // Inserted first and docked right, the size is laid out before the label, so the
            // label, now the last child, fills the rest of the row.
            rangee.Children.Insert(0, besoin);
            DockPanel.SetDock(besoin, Dock.Right);
            esp.Children.Add(rangee);
            // Left empty until MajEspace writes the free space. MajEspace also uses this field to
            // tell whether the location page has been built yet.
            texteDispo = T("", 12.5, Coul.Doux);
            esp.Children.Add(texteDispo);
            // jauge du DISQUE : ce qui est occupé, puis en vert ce que L'INSTALLATION RÉSERVERAIT.
            Border rail = new Border
            {
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Background = Coul.Rail,
                Margin = new Thickness(0, 7, 0, 0),
            };
            // The two bars overlap at the left edge, and MajEspace shifts the green bar by the
            // width of the grey one.
            Grid jauge = new Grid();
            jaugeUtil = new Border { Background = Coul.LigneForte, HorizontalAlignment = HorizontalAlignment.Left };
            jaugeProg = new Border { Background = Coul.Accent, HorizontalAlignment = HorizontalAlignment.Left };
            jauge.Children.Add(jaugeUtil);
            jauge.Children.Add(jaugeProg);
            rail.Child = jauge;
            // The gauge is scaled again once the rail has its width, and whenever it changes.
            rail.SizeChanged += delegate { MajEspace(); };
            esp.Children.Add(rail);
            p.Children.Add(Bloc(Module(esp)));

            p.Children.Add(Choix("Pour tous les utilisateurs de cet ordinateur",
                "Recommandé en salle informatique. Nécessite les droits d'administrateur.", pourTous, true));
            p.Children.Add(Choix("Pour moi uniquement",
                NOM + " n'apparaîtra que dans votre session Windows.", !pourTous, false));

            // On failure, VerifierEspace has already replaced this page with an error page, so
            // Next moves on only when the check passes.
            Button suivant = Bouton("Suivant", true, delegate { if (VerifierEspace()) Afficher(3); });
            suivant.IsDefault = true;
            Page("Où installer " + NOM + " ?", p,
                BoutonDiscret("Annuler", delegate { DemanderQuitter(); }),
                Bouton("Retour", false, delegate { Afficher(1); }),
                suivant);
            // Called after Page so the text exists. The gauge widths stay 0 until the rail has
            // been laid out and SizeChanged fires.
            MajEspace();
        }

        UIElement Choix(string titre, string detail, bool coche, bool tous)
        {
            // The group name makes the two scope choices exclusive. The checked state is set
            // before the handler is attached, so building the page changes nothing.
            RadioButton r = new RadioButton
            {
                IsChecked = coche,
                GroupName = "portee",
                Cursor = Cursors.Hand,
            };
            StackPanel p = new StackPanel();
            p.Children.Add(T(titre, 13.5));
            p.Children.Add(T(detail, 12, Coul.Pale));
            r.Content = p;
            r.Checked += delegate
            {
                // The old default is computed before pourTous changes. If the box still shows that
                // default, it is swapped: ticking "all users" turns the per-user default into the
                // Program Files path, while a path the user typed is kept.
                string ancien = DossierPar(pourTous);
                pourTous = tous;
                if (champ.Text == ancien) champ.Text = DossierPar(tous);
            };
            Border b = Module(r, coche);
            b.Margin = new Thickness(0, 0, 0, 8);
            return b;
        }

        static string Taille(long o)
        {
            // Sizes of 1 GiB and more get one decimal, written with the current culture's
            // separator. For example, 1610612736 gives 1.5 Go, while 500000000 gives 476 Mo,
            // because smaller values use integer division by 1048576.
            if (o >= 1024L * 1024 * 1024) return (o / (1024.0 * 1024 * 1024)).ToString("0.0") + " Go";
            return (o / (1024 * 1024)).ToString() + " Mo";
        }

        long Disponible()
        {
            try
            {
                // GetFullPath resolves a relative path against the current directory before the
                // drive root is taken.
                string racine = Path.GetPathRoot(Path.GetFullPath(dossier));   // RACINE DU DISQUE CHOISI, PAS TOUJOURS LE LECTEUR C.
                // Returns -1 when the path is empty or invalid or the drive cannot be queried, and
                // callers treat -1 as "no usable disk".
                return new DriveInfo(racine).AvailableFreeSpace;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Met à jour l'espace libre et la jauge du disque à chaque changement de dossier.
        /// </summary>
        void MajEspace()
        {
            // Returns early when called before the location page has been built, such as from a
            // text change during construction.
            if (texteDispo == null) return;
            long libre = Disponible();
            string racine = "";
            // If the path cannot be resolved, the root stays empty and the DriveInfo below throws,
            // which zeroes both bars.
            try { racine = Path.GetPathRoot(Path.GetFullPath(dossier)); } catch { }
            texteDispo.Text = libre < 0
                ? "Disque introuvable pour ce dossier."
                : "Espace disponible sur " + racine + " : " + Taille(libre);
            try
            {
                DriveInfo d = new DriveInfo(racine);
                double total = d.TotalSize;
                // The scale is the rail's laid-out width, 0 until the first layout.
                double la = ((FrameworkElement)((FrameworkElement)jaugeUtil.Parent).Parent).ActualWidth;
                // Example: on a 500 Go disk with 200 Go free and a 550 rail, the used part is
                // 550 × 300 / 500 = 330.
                jaugeUtil.Width = la * (total - libre) / total;
                // The green bar is at least 3 wide so that it stays visible. For example, 2 Go on
                // a 500 Go disk with a 550 rail gives 2.2, which is raised to 3.
                jaugeProg.Width = Math.Max(3, la * tailleRequise / total);
                // The margin starts the green bar where the grey one ends.
                jaugeProg.Margin = new Thickness(jaugeUtil.Width, 0, 0, 0);
            }
            catch { jaugeUtil.Width = 0; jaugeProg.Width = 0; }
        }

        /// <summary>
        /// Vérification de l'espace réellement disponible sur le disque CHOISI :
        /// on refuse de continuer s'il n'y a pas la place nécessaire.
        /// </summary>
        bool VerifierEspace()
        {
            // An empty folder name or an unresolvable drive is reported before any size
            // comparison.
            long libre = Disponible();
            if (string.IsNullOrWhiteSpace(dossier) || libre < 0)
            {
                Erreur("Ce dossier ne convient pas", "Choisissez un dossier sur un disque de cet ordinateur.",
                    delegate { Afficher(2); });
                return false;
            }
            // Free space is compared with the raw byte count from infos.txt, with no margin added.
            if (libre < tailleRequise)
            {
                Erreur("Espace disque insuffisant",
                    NOM + " a besoin de " + Taille(tailleRequise) + ", mais seulement "
                    + Taille(libre) + " sont libres. Choisissez un autre disque avec « Parcourir… », "
                    + "ou libérez de la place. Aucun fichier n'a été copié.",
                    delegate { Afficher(2); });
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds an alert page through Page, under the current step number, instead of a separate
        /// dialog. The caller's action decides where the Retour button leads.
        /// </summary>
        void Erreur(string titre, string detail, Action retour)
        {
            StackPanel p = new StackPanel();
            Border alerte = new Border
            {
                Background = Coul.DangerFond,
                BorderBrush = Coul.Danger,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 12, 14, 12),
            };
            StackPanel contenu = new StackPanel();
            contenu.Children.Add(T("✕  " + titre, 14, Coul.Danger, FontWeights.SemiBold));
            contenu.Children.Add(T(detail, 13, Coul.Doux) );
            // LE DÉTAIL : 4 DE MARGE au-dessus.
            alerte.Child = contenu;
            ((TextBlock)contenu.Children[1]).Margin = new Thickness(0, 4, 0, 0);
            p.Children.Add(alerte);
            // Retour is both the primary and the default button, so Enter returns from the error.
            Button cont = Bouton("Retour", true, retour);
            cont.IsDefault = true;
            Page("L'installation ne peut pas continuer", p,
                BoutonDiscret("Quitter", delegate { DemanderQuitter(); }), cont);
        }

        // ----------------------------------------------- Options (page dédiée)

        /// <summary>
        /// Page des options : raccourcis.
        /// </summary>
        void PageOptions()
        {
            StackPanel p = new StackPanel();
            p.Children.Add(Bloc(T("Vous pourrez supprimer ces raccourcis à tout moment.", 14, Coul.Doux)));
            p.Children.Add(Case("Créer un raccourci sur le Bureau", null, caseBureau,
                delegate(bool v) { caseBureau = v; }));
            p.Children.Add(Case("Ajouter " + NOM + " au menu Démarrer", null, caseDemarrer,
                delegate(bool v) { caseDemarrer = v; }));

            // This button starts the install right away: Afficher(4) builds the page that
            // schedules Lancer.
            Button suivant = Bouton("Installer", true, delegate { Afficher(4); });
            suivant.IsDefault = true;
            Page("Options d'installation", p,
                BoutonDiscret("Annuler", delegate { DemanderQuitter(); }),
                Bouton("Retour", false, delegate { Afficher(2); }),
                suivant);
        }

        // -------------------------------------------------------------- Installation

        void PageInstallation()
        {
            StackPanel p = new StackPanel();
            p.Children.Add(Bloc(T(NOM + " est en train d'être copié sur cet ordinateur. Ne l'éteignez pas pendant l'installation.",
                14, Coul.Doux)));

            DockPanel tete = new DockPanel { Margin = new Thickness(0, 4, 0, 6) };
            textePct = new TextBlock
            {
                Text = "0 %",
                FontFamily = mono,
                FontSize = 12.5,
                Foreground = Coul.Accent,
                FontWeight = FontWeights.SemiBold,
            };
            DockPanel.SetDock(textePct, Dock.Right);
            tete.Children.Add(textePct);
            texteEtat = T("Préparation…", 12.5, Coul.Pale);
            tete.Children.Add(texteEtat);
            p.Children.Add(tete);

            // Starts at width 0 and is widened by Progres as pct grows.
            barreRemplie = new Border
            {
                Background = Coul.Accent,
                CornerRadius = new CornerRadius(6),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 0,
            };
            p.Children.Add(Bloc(new Border
            {
                Height = 12,
                CornerRadius = new CornerRadius(6),
                Background = Coul.Rail,
                BorderBrush = Coul.Ligne,
                BorderThickness = new Thickness(1),
                Child = barreRemplie,
            }));

            string[] phases = { "Vérification de l'ordinateur et préparation", "Copie du logiciel", "Raccourcis et réglages" };
            for (int i = 0; i < phases.Length; i++)
            {
                // Every phase line starts with the same three characters, a mark and two spaces,
                // which Sous strips before writing a new mark.
                sousEtapes[i] = T("○  " + phases[i], 13, Coul.Pale);
                sousEtapes[i].Margin = new Thickness(0, 0, 0, 6);
                p.Children.Add(sousEtapes[i]);
            }

            StackPanel astuce = new StackPanel();
            astuce.Children.Add(T("Le saviez-vous ?", 13, Coul.Encre, FontWeights.SemiBold));
            astuce.Children.Add(T("Chaque expérience propose trois modes : Découverte guidée, Manipulation libre et Évaluation. En évaluation, les grandeurs à trouver sont masquées.",
                12.5, Coul.Doux));
            Border module = Module(astuce);
            module.Margin = new Thickness(0, 10, 0, 0);
            p.Children.Add(module);

            // The only button is a disabled Next with no action, so this page offers no way back
            // or out. Suivre or Echec leaves it.
            Button suite = Bouton("Suivant", true, delegate { });
            suite.IsEnabled = false;
            Page("Installation en cours…", p, suite);
            // Background priority lets the page render before Lancer starts the copy.
            Dispatcher.BeginInvoke(new Action(Lancer), DispatcherPriority.Background);
        }

        void Sous(int i, string etat)   // etat : fait | cours | attente
        {
            // All three marks are one character followed by two spaces, so Substring(3) always
            // recovers the phase name. Any state other than the two named ones is drawn as
            // waiting.
            string phase = sousEtapes[i].Text.Substring(3);
            sousEtapes[i].Text = (etat == "fait" ? "✓  " : etat == "cours" ? "●  " : "○  ") + phase;
            sousEtapes[i].Foreground = etat == "fait" ? Coul.Encre : etat == "cours" ? Coul.Accent : Coul.Pale;
            sousEtapes[i].FontWeight = etat == "cours" ? FontWeights.SemiBold : FontWeights.Normal;
        }

        void Progres(double p)
        {
            // The value is capped at 100 and never goes below what is already shown. For example,
            // with pct at 40, Progres(30) leaves 40, and Progres(120) gives 100.
            pct = Math.Max(pct, Math.Min(100, p));
            textePct.Text = ((int)pct) + " %";
            // The bar width is a fixed 566 times the fraction, so 50 % draws 283.
            barreRemplie.Width = 566 * pct / 100;
        }

        void Lancer()
        {
            // Set first, so that from here on the quit overlay cannot open.
            enCopie = true;
            Sous(0, "cours");
            string setup = Path.Combine(tmp, "setup.exe");
            // The copy runs on a worker thread. RunWorkerCompleted comes back on the UI thread,
            // because the worker is created on it.
            BackgroundWorker w = new BackgroundWorker();
            w.DoWork += delegate
            {
                using (Stream s = Res("setup.exe"))
                using (FileStream f = File.Create(setup))
                    s.CopyTo(f);
            };
            w.RunWorkerCompleted += delegate(object sd, RunWorkerCompletedEventArgs e)
            {
                // An exception thrown while copying arrives here in e.Error and ends on the
                // failure page.
                if (e.Error != null) { Echec("Impossible de préparer l'installation : " + e.Error.Message); return; }
                Sous(0, "fait");
                Sous(1, "cours");
                texteEtat.Text = "Copie du logiciel…";
                Progres(5);
                try
                {
                    // For example, a per-user install passes "/currentuser /S /D=" followed by the
                    // folder, with the /D= switch placed last.
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = setup,
                        Arguments = (pourTous ? "/allusers" : "/currentuser") + " /S /D=" + dossier,
                        UseShellExecute = true,
                    };
                    processus = Process.Start(psi);
                }
                catch (Exception ex)
                {
                    // For an all-users install, every start failure is reported as a refused
                    // authorisation; otherwise the exception text is shown.
                    Echec(pourTous
                        ? "L'autorisation d'administrateur a été refusée, ou le lancement a échoué. Choisissez « Pour moi uniquement », ou réessayez."
                        : ex.Message);
                    return;
                }
                // Suivre then runs every 500 ms on the UI thread until setup exits.
                minuterie = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                minuterie.Tick += delegate { Suivre(); };
                minuterie.Start();
            };
            w.RunWorkerAsync();
        }

        void Suivre()
        {
            if (!processus.HasExited)
            {
                // While setup runs, progress is 5 plus 88 times the share of the required size
                // already on disk, capped at 1. For example, 300 Mo of 600 gives 49, and any
                // amount at or above the full size gives 93.
                double estime = 5 + 88 * Math.Min(1, TailleDossier() / (double)tailleRequise);
                Progres(estime);
                return;
            }
            // The timer is stopped before either outcome, so Suivre does not run again.
            minuterie.Stop();
            string executable = Path.Combine(dossier, NOM + ".exe");
            // Success needs both a zero exit code and NOM.exe in the target folder.
            if (processus.ExitCode != 0 || !File.Exists(executable))
            {
                Echec("L'installation s'est arrêtée (code " + processus.ExitCode + "). "
                    + "Votre ordinateur n'a pas reçu de logiciel complet : réessayez ou choisissez un autre dossier.");
                return;
            }
            Progres(95);
            Sous(1, "fait");
            Sous(2, "cours");
            texteEtat.Text = "Raccourcis et réglages…";
            Raccourcis();
            // The acceptance is recorded only after setup has succeeded.
            NoterAcceptation();
            Progres(100);
            Sous(2, "fait");
            texteEtat.Text = "Installation terminée.";
            // Cleared before the final page, so closing and quitting work again.
            enCopie = false;
            Afficher(5);
        }

        long TailleDossier()
        {
            try
            {
                long t = 0;
                // Every file under the target is summed at each tick. Any exception, such as the
                // folder not existing yet, gives 0, which leaves the shown progress unchanged
                // because Progres never lowers it.
                foreach (string f in Directory.EnumerateFiles(dossier, "*", SearchOption.AllDirectories))
                    t += new FileInfo(f).Length;
                return t;
            }
            catch { return 0; }
        }

        void Raccourcis()
        {
            // An all-users install looks in the common Desktop and Start menu folders; a per-user
            // install looks in the user's own.
            string bureau = Environment.GetFolderPath(pourTous
                ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory);
            string demarrer = Environment.GetFolderPath(pourTous
                ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs);
            // The shortcuts themselves are expected from setup. Here only the unticked ones are
            // removed. Deleting a file that is not there raises no error. A refused deletion, such
            // as in the common folders without administrator rights, leaves the shortcut in place:
            // its box is ticked again, so the final page names it, and the other one is still tried.
            try { if (!caseBureau) File.Delete(Path.Combine(bureau, NOM + ".lnk")); }
            catch { caseBureau = true; }
            try { if (!caseDemarrer) File.Delete(Path.Combine(demarrer, NOM + ".lnk")); }
            catch { caseDemarrer = true; }
        }

        void Echec(string msg)
        {
            // Clearing the flag lets the error page's Quitter button open the overlay again.
            enCopie = false;
            // Retour resets pct so that a new attempt starts from an empty bar, then returns to
            // the location page with the earlier choices kept.
            Erreur("L'installation a échoué", msg, delegate { pct = 0; Afficher(2); });
        }

        // ----------------------------------------------------------------- Termine

        void PageTermine()
        {
            // Set before Page runs, so the rail shows all six steps as done and the window can be
            // closed freely.
            termine = true;
            StackPanel p = new StackPanel();
            p.Children.Add(Bloc(T("L'installation s'est terminée correctement. Voici comment commencer :", 14, Coul.Doux)));
            // The first tip follows the shortcut flags as they stand after Raccourcis, so a
            // shortcut whose deletion was refused is still named.
            string[] conseil = {
                "Ouvrez " + NOM + (caseBureau && caseDemarrer ? " depuis le Bureau ou le menu Démarrer." : caseBureau ? " depuis le Bureau." : caseDemarrer ? " depuis le menu Démarrer." : " depuis son dossier d'installation."),
                "Connectez-vous avec votre identifiant Zentezo, comme élève ou comme professeur.",
                "Professeur : ouvrez l'Espace enseignant pour obtenir l'adresse et le code de votre classe. Élève : saisissez-les dans « Rejoindre une classe ».",
            };
            for (int i = 0; i < conseil.Length; i++)
            {
                DockPanel l = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                TextBlock numero = new TextBlock { Text = (i + 1).ToString(), FontFamily = mono, FontSize = 13, Foreground = Coul.Accent, FontWeight = FontWeights.SemiBold, Width = 22 };
                DockPanel.SetDock(numero, Dock.Left);
                l.Children.Add(numero);
                l.Children.Add(T(conseil[i], 13.5));
                p.Children.Add(l);
            }
            UIElement lancer = Case("Lancer " + NOM + " maintenant", null, caseLancer, delegate(bool v) { caseLancer = v; });
            ((FrameworkElement)lancer).Margin = new Thickness(0, 12, 0, 0);
            p.Children.Add(lancer);
            Button fin = Bouton("Terminer", true, delegate
            {
                // Launching is skipped when the box is unticked or when the environment variable
                // is set. A failed launch is ignored, and the window closes either way.
                if (caseLancer && Environment.GetEnvironmentVariable("KLAB_INST_TEST") == null)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = Path.Combine(dossier, NOM + ".exe"),
                            UseShellExecute = true,
                            WorkingDirectory = dossier,
                        });
                    }
                    catch { }
                }
                Close();
            });
            fin.IsDefault = true;
            Page("SolveTro est installé", p, fin);
            // Only the window title changes, which the taskbar shows because the custom title bar
            // keeps its own fixed text.
            etapeTitreFin();
        }

        void etapeTitreFin() { Title = NOM + " est installé"; }

        // ------------------------------------------------ Contrôle et fermeture

        /// <summary>
        /// LA MODALE CENTRÉE sur un voile, carte NETTE SANS OMBRE PORTÉE, bordure fine ;
        /// « Continuer l'installation » est le bouton par défaut.
        /// </summary>
        void DemanderQuitter()
        {
            // Returns at once if an overlay is already up or setup is running.
            if (voile != null || enCopie) return;
            Border carte = new Border
            {
                Background = Coul.Panneau,
                BorderBrush = Coul.Ligne,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(24, 22, 24, 20),
                Width = 440,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            StackPanel p = new StackPanel();
            p.Children.Add(T("Quitter l'installation ?", 18, Coul.Encre, FontWeights.Bold));
            TextBlock corps = T("SolveTro n'est pas encore installé. Si vous quittez maintenant, votre ordinateur restera comme avant.",
                13.5, Coul.Doux);
            corps.Margin = new Thickness(0, 8, 0, 18);
            p.Children.Add(corps);
            StackPanel boutons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            // Setting termine first keeps the Closing handler from cancelling this close.
            boutons.Children.Add(BoutonDiscret("Quitter", delegate { termine = true; Close(); }));
            Button reprendre = Bouton("Continuer l'installation", true, delegate
            {
                // Removing the overlay and clearing the field allows it to be opened again later.
                racine.Children.Remove(voile);
                voile = null;
            });
            reprendre.Margin = new Thickness(10, 0, 0, 0);
            reprendre.IsDefault = true;
            boutons.Children.Add(reprendre);
            p.Children.Add(boutons);
            carte.Child = p;
            // Added last to racine, the overlay draws over the whole shell and catches every click
            // outside the card.
            voile = new Border { Background = Coul.Voile, Child = carte };
            racine.Children.Add(voile);
            // Focus goes to the continue button, so Enter keeps the install going.
            reprendre.Focus();
        }

        // ------------------------------------------------------------- Contrôles

        /// <summary>Capture chaque page de l'assistant pour contrôle visuel.</summary>
        public void CaptureEtTest(string sortie)
        {
            Directory.CreateDirectory(sortie);
            Action<string> shot = delegate(string nom)
            {
                UpdateLayout();
                FrameworkElement cible = (FrameworkElement)Content;
                // The bitmap is sized in device pixels. For example, an 880 by 620 window at 150 %
                // scaling gives a 1320 by 930 image.
                DpiScale dpi = VisualTreeHelper.GetDpi(cible);
                RenderTargetBitmap bmp = new RenderTargetBitmap(
                    (int)(cible.ActualWidth * dpi.DpiScaleX),
                    (int)(cible.ActualHeight * dpi.DpiScaleY),
                    dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
                bmp.Render(cible);
                PngBitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using (FileStream f = File.Create(Path.Combine(sortie, nom + ".png")))
                    enc.Save(f);
            };

            // Each tick runs one queued action, so every page switch gets 600 ms before the next
            // screenshot.
            Queue<Action> suite = new Queue<Action>();
            suite.Enqueue(delegate { shot("1-bienvenue"); });
            suite.Enqueue(delegate { DemanderQuitter(); });
            suite.Enqueue(delegate { shot("1b-quitter"); });
            // Does by hand what the continue button does, then moves on to the licence page.
            suite.Enqueue(delegate { racine.Children.Remove(voile); voile = null; Afficher(1); });   // licence
            suite.Enqueue(delegate { shot("2-licence"); });
            suite.Enqueue(delegate { Afficher(2); });  // emplacement
            suite.Enqueue(delegate { shot("3-emplacement"); });
            suite.Enqueue(delegate
            {
                // Builds the space error page with a fixed 120 Mo of free space, whatever the disk
                // really has.
                Erreur("Espace disque insuffisant",
                    NOM + " a besoin de " + Taille(tailleRequise) + ", mais seulement "
                    + Taille(120L * 1024 * 1024) + " sont libres. Choisissez un autre disque avec « Parcourir… », "
                    + "ou libérez de la place. Aucun fichier n'a été copié.",
                    delegate { Afficher(2); });
            });
            suite.Enqueue(delegate { shot("3b-erreur-espace"); });
            suite.Enqueue(delegate { Afficher(3); });
            suite.Enqueue(delegate { shot("4-options"); });
            suite.Enqueue(delegate
            {
                // A value of "0" unticks the Desktop shortcut before the real install starts.
                string v = Environment.GetEnvironmentVariable("KLAB_INST_BUREAU");
                if (v == "0") caseBureau = false;
                Afficher(4);   // lance l'installation réelle
            });
            DispatcherTimer t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            t.Tick += delegate
            {
                // Queued actions take priority; the later checks run only once the queue is empty.
                if (suite.Count > 0) { suite.Dequeue()(); return; }
                if (etape == 4 && !termine)
                {
                    // During the install, the whole-number progress is written to a file on every
                    // tick. The install screenshot is taken once, after progress passes 40.
                    File.WriteAllText(Path.Combine(sortie, "progres.txt"), ((int)pct).ToString());
                    if (pct > 40 && !File.Exists(Path.Combine(sortie, "5-installation.png")))
                        shot("5-installation");
                }
                else if (termine)
                {
                    // The final page is captured, the timer stops, and Close goes through because
                    // termine is already set.
                    shot("6-termine");
                    t.Stop();
                    Close();
                }
            };
            t.Start();
        }
    }
}
