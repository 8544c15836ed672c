/*
 * Checks frames for a vertical marketing video before encoding.
 */
namespace SydeTor.Agent.Marketing;

public static class MarketingVideoEncodingPolicy
{
 /// <summary>
 /// Two to six frames are required at exactly 1080 by 1920 and four seconds per scene. Each frame
 /// must be at most eight MiB, start with the fixed eight-byte signature, and pass
 /// MarketingMediaValidation.
 /// </summary>
 public static void Validate(byte[][] pngFrames,int width,int height,int secondsPerScene)
 { const int minScenes=2,maxScenes=6;if(pngFrames is null||pngFrames.Length<minScenes||pngFrames.Length>maxScenes||width!=1080||height!=1920||secondsPerScene!=4)throw new ArgumentException("Choose two to six vertical scenes for this video.");foreach(var f in pngFrames){if(f is null||f.Length<8||f.Length>8*1024*1024||!f.AsSpan(0,8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10}))throw new ArgumentException("A video scene is missing or too large.");MarketingMediaValidation.Validate(f,new MarketingCreativeAsset(Guid.Empty,Guid.Empty,"image/png",width,height,null,"",""));}}
}
