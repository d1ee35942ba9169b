/*
 * Plays music picked by title from a list on one source and one-shot effects on another, reached
 * through the Instance set in Awake.
 */
using System.Collections.Generic;
using UnityEngine;

public class AudioManager : MonoBehaviour
{
    public AudioSource musicSource;
    public AudioSource sfxSource;
    public List<MusicByTitle> musics = new List<MusicByTitle>();

    public static AudioManager Instance;

    private void Awake()
    {
        Instance = this;
    }

    public void ChangeMusic(MusicTitle _title)
    {
        Debug.Log($"changing music to {_title}");
        // Only the first entry with the title is used; a title with no entry makes Find return
        // null.
        musicSource.clip = musics.Find(x => x.title == _title).clip;
        musicSource.Play();
    }

    public void StopMusic()
    {
        musicSource.Stop();
    }

    public void PlaySFX(AudioClip _clip)
    {
        Debug.Log($"playing {_clip.name} SFX");
        sfxSource.PlayOneShot(_clip);
    }
}

public enum MusicTitle
{
    TakingPicture,
    VotingSession,
}

[System.Serializable]
public class MusicByTitle
{
    public MusicTitle title;
    public AudioClip clip;
}
