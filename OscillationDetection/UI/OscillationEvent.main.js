// Placeholder of the oscillation event's detail-view script (main), which is not part of this source.
