/*
 * Drives a MediaElement named Video with a play/pause toggle, a stop button and a progress slider.
 * A 200 ms DispatcherTimer, started in the constructor, copies the video's length and position
 * into the slider. The followingVideo flag is raised around that copy so the slider's ValueChanged
 * handler can tell timer writes from user drags, and it seeks only on drags.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace WalabotDemo
{
    public partial class MediaPlayer : UserControl
    {
        /// <summary>
        /// Kept here rather than read from the MediaElement, so it must change together with the
        /// button caption.
        /// </summary>
        bool isPlaying = false;
        bool followingVideo = false;
        DispatcherTimer progressTimer = new DispatcherTimer();

        public MediaPlayer()
        {
            InitializeComponent();

            progressTimer.Interval = TimeSpan.FromMilliseconds(200);
            progressTimer.Tick += progressTimer_Tick;
            progressTimer.Start();
        }

        public void PlayAndPauseFunc()
        {
            if (isPlaying)
            {
                Video.Pause();
            }
            else
            {
                Video.Play();
            }
            // The caption names the next click's action, so a playing video shows Pause.
            isPlaying = !isPlaying;
            btnPlayAndPause.Content = isPlaying ? "Pause" : "Play";
        }

        public void stopFunc()
        {
            // MediaElement.Stop also rewinds to the start
            Video.Stop();
            isPlaying = false;
            btnPlayAndPause.Content = "Play";
        }

        private void btnPlayAndPause_Click(object sender, RoutedEventArgs e)
        {
            PlayAndPauseFunc();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            stopFunc();
        }

        private void Video_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Stopping rewinds, so the next Play starts from the beginning.
            stopFunc();
        }

        // the slider follows the playing position
        private void progressTimer_Tick(object sender, EventArgs e)
        {
            // NaturalDuration has no TimeSpan until the media has opened, so the slider is left
            // alone until then.
            if (Video.NaturalDuration.HasTimeSpan)
            {
                followingVideo = true;
                // Maximum is set before Value so a position past the old maximum is not clamped.
                sliProgress.Maximum = Video.NaturalDuration.TimeSpan.TotalSeconds;
                sliProgress.Value = Video.Position.TotalSeconds;
                followingVideo = false;
            }
        }

        // and the video follows the slider where the user moves it
        private void sliProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!followingVideo)
            {
                Video.Position = TimeSpan.FromSeconds(e.NewValue);
            }
        }
    }
}
