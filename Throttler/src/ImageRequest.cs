/*
 * Holds one image request's context ID, request time and the earliest time it may be sent.
 */
using System;
using SkiaSharp;

namespace Throttler
{
    internal class ImageRequest
    {      
        public string ContextID { get; set; }
        public DateTime RequestTime { get; set; }
        public DateTime AllowedSendTime { get; set; }
    }
}
