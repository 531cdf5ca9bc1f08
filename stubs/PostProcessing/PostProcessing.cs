// Stand-in for Unity's post-processing stack (v1): the profile's bloom and chromatic aberration
// models and the camera behaviour that holds the profile. Plain data, nothing is rendered.
namespace UnityEngine.PostProcessing
{
    public abstract class PostProcessingModel
    {
        public bool enabled;
    }

    public class BloomModel : PostProcessingModel
    {
        public struct BloomSettings
        {
            public float intensity;
        }

        public struct Settings
        {
            public BloomSettings bloom;
        }

        public Settings settings;
    }

    public class ChromaticAberrationModel : PostProcessingModel
    {
        public struct Settings
        {
            public float intensity;
        }

        public Settings settings;
    }

    public class PostProcessingProfile : ScriptableObject
    {
        public BloomModel bloom = new BloomModel();
        public ChromaticAberrationModel chromaticAberration = new ChromaticAberrationModel();
    }

    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }
}
