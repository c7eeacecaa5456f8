/*
 * Fills a read-only channel information window once, in its constructor. The channel's title, code
 * and topic go into the text fields. The roster's members are split into moderator, operator and
 * citizen lists, and each list's heading shows its count. A logo is loaded when the channel has a
 * URL, and otherwise the channel code stays visible as a text fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Cyvitec.Windows.Models;

namespace Cyvitec.Windows
{
    public partial class ChannelProfileWindow : Window
    {
        public ChannelProfileWindow(ChannelModel channel, ChannelRosterResponse roster)
        {
            InitializeComponent();

            // InitializeComponent has already run, so the XAML elements exist even when this
            // throws.
            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }

            ChannelNameText.Text = channel.DisplayTitle;
            ChannelCodeText.Text = channel.Code;
            ChannelTopicText.Text = channel.TopicText;
            LogoFallbackText.Text = channel.Code;

            // A null roster or member list becomes an empty list, so every count shows 0.
            var members = roster == null || roster.Members == null ? new List<ChannelRosterMember>() : roster.Members;
            // Group names match without regard to case. "MODERATOR" counts as a moderator.
            var moderators = members.Where(item => string.Equals(item.Group, "moderator", StringComparison.OrdinalIgnoreCase)).ToList();
            // Both "operator" and "permanent_operator" land in the operator list.
            var operators = members.Where(item => string.Equals(item.Group, "permanent_operator", StringComparison.OrdinalIgnoreCase) || string.Equals(item.Group, "operator", StringComparison.OrdinalIgnoreCase)).ToList();
            // Citizens are all members in neither list, including members with a null or unknown
            // Group. For groups moderator, Operator and member, each list gets one member.
            var citizens = members.Where(item => !moderators.Contains(item) && !operators.Contains(item)).ToList();

            ModeratorList.ItemsSource = moderators;
            OperatorList.ItemsSource = operators;
            CitizenList.ItemsSource = citizens;
            ModeratorHeading.Text = "MODERATOR CH · " + moderators.Count;
            OperatorHeading.Text = "OPERATOR CH · " + operators.Count;
            CitizenHeading.Text = "WARGA CH · " + citizens.Count;
            ChannelCountText.Text = members.Count + " anggota terdaftar";
            // Empty moderator and operator lists are collapsed, while the citizen list stays
            // visible even when it is empty.
            ModeratorList.Visibility = moderators.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            OperatorList.Visibility = operators.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            if (!string.IsNullOrWhiteSpace(channel.LogoUrl))
            {
                try
                {
                    // A malformed or relative URL throws UriFormatException here, which leaves the
                    // code fallback text visible.
                    ChannelLogoImage.Source = new BitmapImage(new Uri(channel.LogoUrl, UriKind.Absolute));
                    LogoFallbackText.Visibility = Visibility.Collapsed;
                }
                catch (UriFormatException)
                {
                    ChannelLogoImage.Source = null;
                }
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
