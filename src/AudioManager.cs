/*
 * Plays background music on one AudioSource with fades and one-shot effects on another. PlayBGM
 * and StopBGM each cancel any running fade before starting their own coroutine, so only one fade
 * drives bgmSource.volume at a time. A crossfade fades the current track out, swaps the clip, then
 * fades in to bgmMaxVolume, with each half lasting fadeDuration seconds.
 */
using UnityEngine;
using System.Collections;

public class AudioManager : MonoBehaviour
{
    public static AudioManager Instance;

    [Header("Audio Sources")]
    public AudioSource bgmSource; // BGM再生用
    public AudioSource seSource;  // SE・ボイス再生用

    [Header("Settings")]
    [Range(0f, 1f)] public float bgmMaxVolume = 0.5f;
    public float fadeDuration = 1.0f; // フェードの秒数

    private Coroutine fadeCoroutine;

    void Awake()
    {
        if (Instance == null) Instance = this;
    }

    // --- BGMの再生とフェード ---
    public void PlayBGM(AudioClip nextClip)
    {
        if (nextClip == null) return;

        // 同じ曲ならフェードし直さない
        if (bgmSource.clip == nextClip && bgmSource.isPlaying) return;

        if (fadeCoroutine != null) StopCoroutine(fadeCoroutine);
        fadeCoroutine = StartCoroutine(CrossfadeBGM(nextClip));
    }

    public void StopBGM()
    {
        if (fadeCoroutine != null) StopCoroutine(fadeCoroutine);
        fadeCoroutine = StartCoroutine(FadeOutBGM());
    }

    // --- SEの単発再生 ---
    public void PlaySE(AudioClip seClip)
    {
        if (seClip != null)
        {
            seSource.PlayOneShot(seClip);
        }
    }

    // --- フェード処理 (コルーチン) ---
    IEnumerator CrossfadeBGM(AudioClip nextClip)
    {
        // 1. 今の曲を少しずつ小さくする (フェードアウト)
        if (bgmSource.isPlaying)
        {
            // Starting from the current volume lets a fade-in that was cut short fade out from
            // wherever it stopped.
            float startVolume = bgmSource.volume;
            // With fadeDuration 1 and a start volume of 0.5, after 0.25 s the volume is Lerp(0.5,
            // 0, 0.25) = 0.375; the next line forces exactly 0 once t reaches fadeDuration.
            for (float t = 0; t < fadeDuration; t += Time.deltaTime)
            {
                bgmSource.volume = Mathf.Lerp(startVolume, 0f, t / fadeDuration);
                yield return null;
            }
            bgmSource.volume = 0f;
        }

        // 2. 新しい曲をセットして少しずつ大きくする (フェードイン)
        bgmSource.clip = nextClip;
        bgmSource.Play();

        float fTime = 0f;
        while (fTime < fadeDuration)
        {
            bgmSource.volume = Mathf.Lerp(0f, bgmMaxVolume, fTime / fadeDuration);
            yield return null;
            fTime += Time.deltaTime;
        }
        bgmSource.volume = bgmMaxVolume;
    }

    IEnumerator FadeOutBGM()
    {
        float startVolume = bgmSource.volume;
        for (float t = 0; t < fadeDuration; t += Time.deltaTime)
        {
            bgmSource.volume = Mathf.Lerp(startVolume, 0f, t / fadeDuration);
            yield return null;
        }
        bgmSource.volume = 0f;
        // Stop only runs after the full fade; a PlayBGM call during the fade cancels this
        // coroutine, so the track is never stopped.
        bgmSource.Stop();
    }
}
