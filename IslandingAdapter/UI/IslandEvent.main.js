// Placeholder of the island event's detail-view script (main), which is not part of this source.
