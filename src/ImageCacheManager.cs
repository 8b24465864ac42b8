/*
 * Keeps an in-memory cache of bitmaps downloaded from the server, keyed by location and file name,
 * and limits how many downloads are outstanding at once. Get registers an image on first request
 * and pushes it onto a normal or low-priority stack, then CheckForWork drains the stacks while
 * request slots remain; each send takes a slot and each response gives one back. A response either
 * decodes the bytes into a Bitmap or, when the body is null, re-queues the image. A thread-pool
 * callback then raises CachedImageAvailable so callers can ask again. The dictionary, both stacks
 * and the slot counter are guarded by _mutex.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using CyleNia.ServerConnection;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    public class ImageCacheManager
    {
        public const string ALERTS = "/Alerts/";
        public const string FILTERS = "/Filters/";
        public const string TEXTURES = "/Texture/";
        public const string GIF_CHARTS = "/GifCharts/";
        public const int    ICON_HEIGHT = 20;
        public const int    ICON_WIDTH = 40;
        public const int    DAILY_CHART_WIDTH = 66;
        public const int    WEEKLY_CHART_WIDTH = 53;

        public event CachedImageAvailable CachedImageAvailable;

        public Bitmap GetAlert(string internalCode, bool lowPriority = false) {
            return Get(ALERTS, internalCode + ".gif", lowPriority);
        }

        public Bitmap GetFilter(string internalCode, bool lowPriority = false) {
            return Get(FILTERS, internalCode + ".gif", lowPriority);
        }

        /// <summary>
        /// Returns whatever bitmap is cached right now, which is null until the download completes
        /// and decodes, so callers rely on CachedImageAvailable and call again. Only New or
        /// LocalQueue images are queued; SentToServer and Ready images are returned as they are.
        /// Example: a low-priority request for an image already on the normal stack leaves it
        /// there, while a normal request moves it off the low-priority stack and onto the top of
        /// the normal one.
        /// </summary>
        public Bitmap Get(string location, string fileName, bool lowPriority = false, bool setTime = true) {
            ImageHolder image;
            Key key;
            key.FileName = fileName;
            key.Location = location;
            lock (_mutex) {
                if (!_all.TryGetValue(key, out image)) {
                    image = new ImageHolder(this, location, fileName);
                    _all.Add(key, image);
                }
                if (image.Status == Status.New || image.Status == Status.LocalQueue) {
                    image.Status = Status.LocalQueue;
                    if (lowPriority) {
                        if (!_normal.Contains(image)) {
                            _lowPriority.Push(image);
                        }
                    } else {
                        _normal.Push(image);
                        _lowPriority.Remove(image);
                    }
                    CheckForWork();
                    // Don't do this if we've already decided we don't need it.
                    if (setTime) {
                        // LastAccessTime changes only while the image is still waiting; reading a
                        // Ready image does not update it.
                        image.LastAccessTime = DateTime.Now;
                    }
                }
            }
            return image.Bitmap;
        }
        
        /// <summary>
        /// Called after a null response has reset Status to New, so Get pushes the image onto the
        /// normal stack and CheckForWork may resend it at once; setTime is false so the retry is
        /// not counted as a use.
        /// </summary>
        private void ReAdd(string location, string fileName) {
            // Avoid recursive changes.
            // No loop.  That might be a problem.
            Get(location, fileName, false, setTime: false);
        }

        /// <summary>
        /// The normal stack is served before the low-priority one, and within a stack the most
        /// recently pushed image goes first. The loop stops when the slots run out or both stacks
        /// are empty. It runs from Get and again after each response frees a slot.
        /// </summary>
        private void CheckForWork() {
            lock (_mutex) {
                while ( _requestsAvailable > 0 ) {
                    if ( ! _normal.Empty() ) {
                        SendNow(_normal.Pop());
                    } else if ( ! _lowPriority.Empty() ) {
                        SendNow(_lowPriority.Pop());
                    } else {
                        return;
                    }
                }
            }
        }

        private void SendNow(ImageHolder imageHolder) {
            // The counter is decremented without locking here, so callers must hold _mutex;
            // CheckForWork, the only caller, does.
            _requestsAvailable--;
            imageHolder.SendNow();
        }

        /// <summary>
        /// LIFO stack that holds each item at most once: the dictionary maps every item to its list
        /// node, so Contains and Remove avoid scanning. Pushing an item that is already present
        /// moves it to the top. Pop on an empty stack returns default(T), which is null for
        /// ImageHolder, so CheckForWork tests Empty first.
        /// </summary>
        private class UniqueStack<T> {
            private LinkedList<T> _asStack = new LinkedList<T>();
            private Dictionary<T, LinkedListNode<T>> _asMap = new Dictionary<T, LinkedListNode<T>>();
            public bool Contains(T item) {
                return _asMap.ContainsKey(item);
            }
            public void Remove(T item) {
                LinkedListNode<T> lln;
                if ( _asMap.TryGetValue(item, out lln) ) {
                    _asMap.Remove(item);
                    _asStack.Remove(lln);
                }
            }
            public bool Empty() {
                return _asMap.Count == 0;
            }
            public T Pop() {
                if ( Empty() ) {
                    return default(T);
                }
                T firstValue = _asStack.First.Value;
                Remove(firstValue);
                return firstValue;
            }
            public void Push(T item) {
                Remove(item);
                _asMap[item] = _asStack.AddFirst(item);
            }
        }

        private UniqueStack<ImageHolder> _normal = new UniqueStack<ImageHolder>();
        private UniqueStack<ImageHolder> _lowPriority = new UniqueStack<ImageHolder>();
        private Dictionary<Key, ImageHolder> _all = new Dictionary<Key, ImageHolder>();
        /// <summary>
        /// Number of downloads that may still be started; it drops in SendNow and rises again in
        /// each Response.
        /// </summary>
        private int _requestsAvailable = 50;
        private object _mutex = new object();
        internal ImageCacheManager(SendManager sendManager) {
            _sendManager = sendManager;
        }

        private readonly SendManager _sendManager;

        /// <summary>
        /// An image moves New, then LocalQueue while on a stack, then SentToServer, then Ready; a
        /// null response puts it back to New.
        /// </summary>
        private enum Status {
            New,
            LocalQueue,
            SentToServer,
            Ready
        }

        private class ImageHolder {
            private readonly ImageCacheManager _imageCacheManager;
            public string Location { get; private set; }
            public string FileName { get; private set; }
            public Bitmap Bitmap { get; private set; }
            public Status Status { get; set; }
            public DateTime LastAccessTime { get; set; }

            public ImageHolder(ImageCacheManager imageCacheManager, string location, string fileName) {
                _imageCacheManager = imageCacheManager;
                Location = location;
                FileName = fileName;
            }
            public void SendNow() {
                Status = Status.SentToServer;
                _imageCacheManager._sendManager.SendMessage(
                    TalkWithServer.CreateMessage(
                        "command", "download",
                        "location", Location,
                        "file", FileName
                    ), Response, false, null
                );
            }

            /// <summary>
            /// The slot is returned before anything else so the retry and the later CheckForWork
            /// can use it.
            /// </summary>
            private void Response(byte[] body, object unused) {
                lock (_imageCacheManager._mutex) {
                    _imageCacheManager._requestsAvailable++;
                }
                if (body == null) {
                    Status = Status.New;
                    _imageCacheManager.ReAdd(Location, FileName);
                    return;
                }
                // Status becomes Ready even when decoding throws, leaving Bitmap null, and Get
                // does not queue a Ready image again.
                Status = Status.Ready;
                try {
                    MemoryStream ms = new MemoryStream(body);
                    // This should throw an exception if the image could not be created.
                    Bitmap = new Bitmap(ms);
                } catch {
                }
                // Let the caller of GetAlert() and similar know we have an image ready.
                _imageCacheManager.ReportSoon();
                // Make sure there are no more images waiting for us.
                _imageCacheManager.CheckForWork();
            }
        }

        /// <summary>
        /// Default struct equality compares both string fields, so any two requests for the same
        /// location and file name share one ImageHolder.
        /// </summary>
        private struct Key {
            public string Location;
            public string FileName;
        }

        private volatile bool _reportIsPending;
        /// <summary>
        /// Coalesces notifications: while a callback is pending, further completed images queue
        /// nothing more, so a burst of downloads raises the event once.
        /// </summary>
        private void ReportSoon() {
            lock (_mutex) {
                if ( ! _reportIsPending ) {
                    _reportIsPending = true;
                    ThreadPool.QueueUserWorkItem(ReportSoonCallback);
                }
            }
        }

        private void ReportSoonCallback(object unused) {
            // Give the sender a chance to recover a bit.  A little buffering.  Protection
            // if there are a lot of images that would fire this error.  This might save a
            // lot of cpu time and GUI time.
            Thread.Sleep(0);
            CachedImageAvailable h;
            lock (_mutex) {
                // The flag is cleared before the event is raised, so an image that completes while
                // handlers run queues a fresh report instead of being missed.
                _reportIsPending = false;
            }
            // The delegate is copied to a local so an unsubscribe between the null check and the
            // call cannot cause a NullReferenceException; handlers run on a thread-pool thread
            // without the lock held.
            h = CachedImageAvailable;
            if (h != null) {
                h();
            }
        }
    }
}
