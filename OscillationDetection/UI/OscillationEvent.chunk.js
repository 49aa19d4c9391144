// Placeholder of the oscillation event's detail-view script (chunk), which is not part of this source.
