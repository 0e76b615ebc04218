/*
 * Drives the camera menu in the running game: a click on its OK button queues a capture, and the
 * host's next drawn frame saves it as a photo. The test then checks the saved record, the file's
 * folder, and the PNG's size against the visible part of the capture frame.
 */
using System.Reflection;
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.Services;
using CommercializationOfStardewValley.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using Xunit;

namespace Tests;

public class PhotoTests
{
    [Fact]
    public void TheCameraShutterSavesTheNextDrawnFrameAsAPhotoFile()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            host.Execute("warp Farm 60 20");
            host.Execute("cos_camera");
            var camera = Assert.IsType<CameraCaptureMenu>(Game1.activeClickableMenu);
            // The button and frame bounds are private fields of the menu, so they are read by
            // reflection from this open instance.
            Rectangle Field(string name) => (Rectangle)typeof(CameraCaptureMenu).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(camera)!;
            Rectangle ok = Field("okBounds"), capture = Field("captureBounds");
            // The photo count before the click lets the test confirm that exactly one photo was
            // added.
            int photos = services.Save.Current.Photos.Count;
            try
            {
                // The click asks for the photo; the frame the host draws after the line takes it.
                host.Execute($"press MouseLeft {ok.Center.X} {ok.Center.Y}");

                // By the time the press command returns, the drawn frame has already taken the
                // pending capture.
                Assert.False(services.Photos.IsCapturePending);
                PhotoState photo = services.Save.Current.Photos.Last();
                Assert.Equal(photos + 1, services.Save.Current.Photos.Count);
                Assert.Equal("Farm", photo.LocationName);
                string file = services.Photos.GetPhotoPath(photo.PhotoId);
                // Photo files live in a "photos" folder under the mod's own directory.
                Assert.StartsWith(Path.Combine(services.Helper.DirectoryPath, "photos"), file);
                // The file is the framed area of the drawn frame (what of it is on screen), as a PNG.
                Rectangle shown = Rectangle.Intersect(capture, new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height));
                using FileStream png = File.OpenRead(file);
                using Texture2D image = Texture2D.FromStream(Game1.graphics.GraphicsDevice, png);
                Assert.Equal((shown.Width, shown.Height), (image.Width, image.Height));
            }
            finally
            {
                // Clearing the menu in finally keeps an open camera from leaking into later tests,
                // even when an assertion fails.
                Game1.activeClickableMenu = null;
            }
        });
    }
}
