/*
 * Loads an AssetBundle from an embedded stream, preferring an LZ4-recompressed copy cached on disk
 * and named by the expected SHA-256 of the packed source. Load is a coroutine: it first tries the
 * cached file, and on a miss or a failed load it streams the source into a run-unique staging file
 * while hashing it, verifies the digest, recompresses into a pending file, moves that onto the
 * cache path and loads it. The output stream and digest are fields shared by OpenOutput, Copy and
 * FinishOutput in that order. If any stage fails it falls back to loading straight from the
 * stream, and the finally block deletes this run's staging files whichever path was taken.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace FlorenceSuit {

public sealed class FlorenceBundleCache {
	/// <summary>
	/// The cache file name is built from this hash, so a cached bundle belongs to one packed
	/// source; FinishOutput compares the staged copy's lowercase hex digest with it.
	/// </summary>
	public const string PackedSHA256 =
		"ec8e10c068064e28714108549467c117cdb25d4819ec2f4209dae2fc53b27349";
	/// <summary>
	/// Passed as the crc argument to recompression and to every load, so Unity checks bundle
	/// content against it.
	/// </summary>
	public const uint ContentCRC = 3526463548U;

	public AssetBundle Bundle { get; private set; }
	public bool CacheHit { get; private set; }
	public bool Rebuilt { get; private set; }
	public bool UsedFallback { get; private set; }
	public string Warning { get; private set; }
	public string CachePath { get; private set; }

	private string packedPath;
	private string pendingPath;
	private FileStream output;
	private SHA256 digest;

	private bool Prepare(string directory) {
		try {
			Directory.CreateDirectory(directory);
			CachePath = Path.Combine(directory, PackedSHA256 + ".bundle");
			// Format "N" gives 32 hex digits without hyphens, so the staging names differ for each
			// run and CreateNew below never meets a leftover file.
			string run = Guid.NewGuid().ToString("N");
			packedPath = Path.Combine(directory, PackedSHA256 + "." + run + ".packed");
			pendingPath = Path.Combine(directory, PackedSHA256 + "." + run + ".pending");
			return true;
		} catch (Exception error) {
			Warning = "Model cache unavailable: " + error.Message;
			return false;
		}
	}

	private bool OpenOutput(Stream source) {
		try {
			// Rewinds before copying; the stream must be seekable, otherwise setting Position
			// throws and staging fails.
			source.Position = 0;
			// CreateNew throws if the file exists, so staging never appends to or reuses another
			// file.
			output = new FileStream(packedPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
			digest = SHA256.Create();
			return true;
		} catch (Exception error) {
			Warning = "Model cache staging failed: " + error.Message;
			// Releases a stream already opened if SHA256.Create threw afterwards.
			CloseOutput();
			return false;
		}
	}

	/// <summary>
	/// Returns bytes read, 0 at end of stream, or -1 after setting Warning; each chunk goes to the
	/// file and the hash in the same order.
	/// </summary>
	private int Copy(Stream source, byte[] buffer) {
		try {
			int count = source.Read(buffer, 0, buffer.Length);
			if (count > 0) {
				output.Write(buffer, 0, count);
				digest.TransformBlock(buffer, 0, count, buffer, 0);
			}
			return count;
		} catch (Exception error) {
			Warning = "Model cache write failed: " + error.Message;
			return -1;
		}
	}

	private bool FinishOutput() {
		try {
			// Finishes the hash with an empty block; BitConverter yields uppercase pairs with
			// hyphens, so bytes {0xAB,0x01} become "AB-01" and then "ab01".
			digest.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
			string actual = BitConverter.ToString(digest.Hash)
				.Replace("-", "").ToLowerInvariant();
			if (actual != PackedSHA256) {
				Warning = "Embedded model checksum differs; loading directly.";
				return false;
			}
			return true;
		} catch (Exception error) {
			Warning = "Model checksum verification failed: " + error.Message;
			return false;
		} finally {
			// Closing here, pass or fail, releases the staged file so Recompress can read it and
			// cleanup can delete it.
			CloseOutput();
		}
	}

	private void CloseOutput() {
		output?.Dispose();
		output = null;
		digest?.Dispose();
		digest = null;
	}

	/// <summary>
	/// Called from Load's finally; delete errors are swallowed so cleanup cannot throw out of the
	/// coroutine.
	/// </summary>
	private void RemoveOwnedTemporaryFiles() {
		CloseOutput();
		foreach (string path in new[] { packedPath, pendingPath })
			if (!string.IsNullOrEmpty(path))
				try {
					if (File.Exists(path))
						File.Delete(path);
				} catch (Exception) {
				}
	}

	/// <summary>
	/// File.Move throws when the destination exists, so a stale cache file is deleted first.
	/// </summary>
	private bool Commit() {
		try {
			if (File.Exists(CachePath))
				File.Delete(CachePath);
			File.Move(pendingPath, CachePath);
			return true;
		} catch (Exception error) {
			Warning = "Model cache commit failed: " + error.Message;
			return false;
		}
	}

	private AssetBundleCreateRequest LoadFile() {
		try {
			return AssetBundle.LoadFromFileAsync(CachePath, ContentCRC);
		} catch (Exception error) {
			Warning = "Model cache load failed: " + error.Message;
			return null;
		}
	}

	private AssetBundleRecompressOperation Recompress() {
		try {
			return AssetBundle.RecompressAssetBundleAsync(packedPath, pendingPath,
				BuildCompression.LZ4Runtime, ContentCRC, ThreadPriority.Low);
		} catch (Exception error) {
			Warning = "Model cache conversion failed: " + error.Message;
			return null;
		}
	}

	private AssetBundleCreateRequest LoadDirect(Stream source) {
		try {
			source.Position = 0;
			return AssetBundle.LoadFromStreamAsync(source, ContentCRC);
		} catch (Exception error) {
			Warning = "Direct model load failed: " + error.Message;
			return null;
		}
	}

	// A failed or interrupted conversion can never reuse a different packed source.
	// The staged archive is disposable, unique to this run and verified before commit.
	public IEnumerator Load(Stream source, string directory) {
		// A null source ends with no Bundle, no fallback and only a Warning.
		if (source == null) {
			Warning = "Missing embedded models.";
			yield break;
		}
		try {
			if (Prepare(directory)) {
				if (File.Exists(CachePath)) {
					var warm = LoadFile();
					if (warm != null) {
						yield return warm;
						// A failed load gives a null assetBundle; control falls through to rebuild
						// and overwrite the cache.
						if (warm.assetBundle) {
							Bundle = warm.assetBundle;
							CacheHit = true;
							yield break;
						}
					}
				}

				bool staged = OpenOutput(source);
				if (staged) {
					// Copies 2 MiB per frame: a 10 MiB source takes five data reads, five yields,
					// then a zero-length read that ends the loop.
					byte[] buffer = new byte[2 * 1024 * 1024];
					while (true) {
						int count = Copy(source, buffer);
						if (count < 0) {
							staged = false;
							break;
						}
						if (count == 0)
							break;
						yield return null;
					}
					if (staged)
						staged = FinishOutput();
					else
						CloseOutput();
				}

				if (staged) {
					var conversion = Recompress();
					if (conversion != null) {
						yield return conversion;
						// The else branch runs when either conversion or commit fails; a
						// successful commit whose reload yields no bundle falls through to the
						// direct load.
						if (conversion.success && Commit()) {
							var warm = LoadFile();
							if (warm != null) {
								yield return warm;
								if (warm.assetBundle) {
									Bundle = warm.assetBundle;
									Rebuilt = true;
									yield break;
								}
							}
						} else {
							Warning = "Model cache conversion did not complete: " +
								conversion.humanReadableResult;
						}
					}
				}
			}

			// Reached when Prepare fails or no earlier stage produced a bundle; Bundle can still
			// end up null here.
			UsedFallback = true;
			var direct = LoadDirect(source);
			if (direct != null) {
				yield return direct;
				Bundle = direct.assetBundle;
			}
		} finally {
			// After a commit the pending file has already been moved, so only this run's packed
			// file remains to delete.
			RemoveOwnedTemporaryFiles();
		}
	}
}
}
